// Stand-in for the Android.Widget views that the app's layouts and code use, and for the
// Android.Graphics colours, paint and drawables they are given.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class TextView : View
	{
		public TextView(Context context) : base(context) { }

		public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Text = (attrs as Android.StandIn.XmlAttributes)?["text"] ?? "";
		}

		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }

		protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		string text = "";

		/// <summary>Setting the text tells the view and the TextChanged handlers, as typing does.</summary>
		public string Text
		{
			get => text;
			set
			{
				var before = text;
				text = value ?? "";
				OnTextChanged(new Java.Lang.String(text), 0, before.Length, text.Length);
				TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs(text, 0, before.Length, text.Length));
			}
		}

		public event EventHandler<Android.Text.TextChangedEventArgs> TextChanged;

		public virtual float TextSize { get; set; } = 42f;

		/// <summary>
		/// This paint is separate from TextSize, so setting the text size never changes it; in
		/// Android the view's paint follows the text size.
		/// </summary>
		public virtual Android.Graphics.Paint Paint { get; } = new Android.Graphics.Paint();

		public Android.Graphics.Color TextColor { get; private set; } = Android.Graphics.Color.Black;

		public virtual void SetTextColor(Android.Graphics.Color color) => TextColor = color;

		/// <summary>
		/// The unit is ignored and the number is stored as it is, so 14 sp gives 14 rather than the
		/// 42 pixels Android would set at density 3.
		/// </summary>
		public virtual void SetTextSize(ComplexUnitType unit, float size) => TextSize = size;

		public void SetText(string text, BufferType type) => Text = text;

		protected virtual void OnTextChanged(Java.Lang.ICharSequence text, int start, int lengthBefore, int lengthAfter) { }

		public enum BufferType
		{
			Normal = 0,
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ImageView : View
	{
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int ImageResource { get; private set; }

		public virtual void SetImageResource(int resId) => ImageResource = resId;
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class CheckedTextView : TextView
	{
		public CheckedTextView(Context context) : base(context) { }

		public CheckedTextView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public virtual bool Checked { get; set; }
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	/// <summary>A radio button unchecks the other radio buttons of its parent when it is checked.</summary>
	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public override bool Checked
		{
			get => base.Checked;
			set
			{
				base.Checked = value;
				// Any RadioButton with the same parent is unchecked, even one outside a
				// RadioGroup; Android only keeps radio buttons exclusive within a RadioGroup.
				if (value && parent != null)
					foreach (var other in parent.Children)
						if (other != this && other is RadioButton radio && radio.Checked)
							radio.Checked = false;
			}
		}
	}

	public class RadioGroup : LinearLayout
	{
		public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	/// <summary>Picks a whole number between MinValue and MaxValue, shown through DisplayedValues when set.</summary>
	public class NumberPicker : LinearLayout
	{
		int value;
		string[] displayedValues;

		public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public virtual int MinValue { get; set; }

		public virtual int MaxValue { get; set; }

		public virtual bool WrapSelectorWheel { get; set; }

		public virtual int Value
		{
			get => value;
			set => this.value = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
		}

		public virtual string[] GetDisplayedValues() => displayedValues;

		public virtual void SetDisplayedValues(string[] displayedValues) => this.displayedValues = displayedValues;

		/// <summary>What the wheel shows for the current value.</summary>
		public string Shown => displayedValues != null && value - MinValue < displayedValues.Length ? displayedValues[value - MinValue] : value.ToString();

		public event EventHandler<ValueChangeEventArgs> ValueChanged;

		/// <summary>The user turns the wheel to a value: ValueChanged runs when it changed.</summary>
		internal void Pick(int newValue)
		{
			var old = value;
			Value = newValue;
			if (value != old)
				ValueChanged?.Invoke(this, new ValueChangeEventArgs(old, value));
		}

		public class ValueChangeEventArgs : EventArgs
		{
			public ValueChangeEventArgs(int oldVal, int newVal) { OldVal = oldVal; NewVal = newVal; }
			public int OldVal { get; }
			public int NewVal { get; }
		}
	}

	public class TableLayout : LinearLayout
	{
		public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class TableRow : LinearLayout
	{
		public TableRow(Context context) : base(context) { }

		public TableRow(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public new class LayoutParams : LinearLayout.LayoutParams
		{
			/// <summary>
			/// Span starts at 0 here; Android's TableRow.LayoutParams constructors set it to 1.
			/// </summary>
			public int Span;

			public LayoutParams() : base(MatchParent, WrapContent) { }
		}
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }

		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public abstract class CompoundButton : Button
	{
		bool isChecked;

		protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			isChecked = (attrs as Android.StandIn.XmlAttributes)?["checked"] == "true";
		}

		public virtual bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }

		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }

		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public new class LayoutParams : MarginLayoutParams
		{
			public float Weight;

			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }

		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace Android.Graphics
{
	public struct Color
	{
		readonly int argb;

		public Color(int argb) { this.argb = argb; }

		static Color Of(uint argb) => new Color(unchecked((int)argb));

		public static Color Black => Of(0xFF000000);
		public static Color White => Of(0xFFFFFFFF);
		public static Color Yellow => Of(0xFFFFFF00);
		public static Color Blue => Of(0xFF0000FF);
		public static Color Goldenrod => Of(0xFFDAA520);
		public static Color DarkGoldenrod => Of(0xFFB8860B);
		public static Color DarkGreen => Of(0xFF006400);
		public static Color DarkOrange => Of(0xFFFF8C00);
		public static Color DarkRed => Of(0xFF8B0000);

		public int ToArgb() => argb;

		/// <summary>The colour's name when it has one here, else #AARRGGBB.</summary>
		public override string ToString()
		{
			var self = this;
			return typeof(Color).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
				.FirstOrDefault(p => ((Color)p.GetValue(null)).argb == self.argb)?.Name ?? "#" + argb.ToString("X8");
		}
	}
}

namespace Android.Graphics
{
	/// <summary>Text measure, taking each character as 0.55 of the text size wide.</summary>
	public class Paint : Java.Lang.Object
	{
		public virtual float TextSize { get; set; } = 42f;

		public virtual void Set(Paint src) => TextSize = src.TextSize;

		public float MeasureText(string text) => text.Length * TextSize * 0.55f;

		public virtual FontMetrics GetFontMetrics() =>
			new FontMetrics { Ascent = -0.93f * TextSize, Descent = 0.24f * TextSize, Leading = 0f };

		public class FontMetrics : Java.Lang.Object
		{
			public float Ascent;
			public float Descent;
			public float Leading;
		}
	}
}

namespace Android.Text
{
	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
		{
			Text = text;
			Start = start;
			BeforeCount = before;
			AfterCount = after;
		}

		public IEnumerable<char> Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Android.Graphics.Color color) { Color = color; }

		public Android.Graphics.Color Color { get; }
	}
}
