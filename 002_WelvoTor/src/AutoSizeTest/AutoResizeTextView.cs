/*
 * Resizes a TextView's font so its text, measured as one line, fits inside the view minus its
 * padding. Every text change and every real size change calls RefitText, which measures with a
 * private copy of the view's paint, steps the size down or up, and applies the result in pixels.
 * The chosen size stays in currentTextSize, so each refit starts from the previous result rather
 * than from the minimum. MinTextSize, read from the minTextSize attribute when one is given, is
 * the floor for shrinking.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;
using Console = System.Console;
using Object = Java.Lang.Object;
using TextPaint = Android.Graphics.Paint;

namespace AutoSizeTest
{
    public class AutoResizeTextView : TextView
    {
        /// <summary>
        /// Starting font size and fallback floor when no minTextSize attribute is supplied; treated
        /// as pixels because RefitText applies sizes with ComplexUnitType.Px.
        /// </summary>
        private const float DefaultMinTextSize = 10f;

        private TextPaint textPaint;
        private float currentTextSize = DefaultMinTextSize;

        public AutoResizeTextView(Context context)
            : base(context)
        {
            this.Initialise(context, null);
        }

        public AutoResizeTextView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            this.Initialise(context, attrs);
        }

        public AutoResizeTextView(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            this.Initialise(context, attrs);
        }

        public AutoResizeTextView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
            // This constructor gets no context or attributes, so MinTextSize stays at
            // DefaultMinTextSize.
            this.Initialise(null, null);
        }

        public float MinTextSize { get; set; }

        protected virtual void RefitText(String text, int textHeight, int textWidth)
        {
            // A view with no width yet, or blank text, leaves the current size unchanged.
            if (textWidth <= 0 || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Total padding below 2 px is raised to 2, so a 200x100 view with no padding is fitted
            // into 198x98.
            int verticalPadding = this.PaddingTop + this.PaddingBottom;
            if (verticalPadding < 2)
            {
                verticalPadding = 2;
            }

            int horizontalPadding = this.PaddingLeft + this.PaddingRight;
            if (horizontalPadding < 2)
            {
                horizontalPadding = 2;
            }

            int targetHeight = textHeight - verticalPadding;
            int targetWidth = textWidth - horizontalPadding;

            // Copies the view's own paint so that measurements use the same typeface and style as
            // the drawn text, without altering the paint the view renders with.
            this.textPaint.Set(this.Paint);

            bool shrunk = false;
            while (true)
            {
                this.textPaint.TextSize = this.currentTextSize;

                float textWidthActual = this.textPaint.MeasureText(text);
                Android.Graphics.Paint.FontMetrics fontMetrics = this.textPaint.GetFontMetrics();
                // One line's height is the span from ascent to descent plus leading; Ascent is
                // negative, so the subtraction adds the two.
                float textHeightActual = fontMetrics.Descent - fontMetrics.Ascent + fontMetrics.Leading;

                // Shrinks by 4 px at a time while the text overflows, down to MinTextSize, and
                // grows by 50 px while more than 10% of both height and width is free, until it
                // has shrunk once. Stops when neither applies.
                if ((textHeightActual > targetHeight || textWidthActual > targetWidth) && this.currentTextSize > this.MinTextSize)
                {
                    this.currentTextSize = Math.Max(this.currentTextSize - 4, this.MinTextSize);
                    shrunk = true;
                }
                else if (!shrunk && targetHeight - textHeightActual > targetHeight * .1f && targetWidth - textWidthActual > targetWidth * .1f)
                {
                    this.currentTextSize += 50;
                }
                else
                {
                    break;
                }
            }

            this.SetTextSize(ComplexUnitType.Px, this.currentTextSize);
        }

        protected override void OnTextChanged(Java.Lang.ICharSequence text, int start, int before, int after)
        {
            base.OnTextChanged(text, start, before, after);
            // Fits against the view's current size; a view not yet laid out has width 0 and is
            // skipped.
            this.RefitText(text.ToString(), this.Height, this.Width);
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            if (w != oldw || h != oldh)
            {
                this.RefitText(this.Text, this.Height, this.Width);
            }
        }

        private void Initialise(Context context, IAttributeSet attrs)
        {
            this.textPaint = new TextPaint();
            this.MinTextSize = DefaultMinTextSize;
            if (context != null && attrs != null)
            {
                // GetDimension returns pixels and falls back to DefaultMinTextSize; the TypedArray
                // is recycled once the value is read.
                Android.Content.Res.TypedArray typedArray = context.ObtainStyledAttributes(attrs, WelvoTor.CrewNerd.Resource.Styleable.AutoResizeTextView);
                this.MinTextSize = typedArray.GetDimension(WelvoTor.CrewNerd.Resource.Styleable.AutoResizeTextView_minTextSize, DefaultMinTextSize);
                typedArray.Recycle();
            }
        }
    }
}
