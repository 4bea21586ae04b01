/*
 * Keeps one TableRow in step with a DataRow: it inflates one or two DataCell layouts into the row,
 * sizes them from the display width, and copies the row's titles and subtitles into them. The
 * constructor subscribes to PropertyChanged, then calls ConfigureViews, ResetRowDimensions and
 * SetAllValues in that order; the same three calls rebuild the row whenever its contents or column
 * layout change. Other notifications update a single title, subtitle, GPS icon or stroke-rate unit
 * in place. Colours follow Model.Instance.Settings.SunlightDisplay, and titles take a highlight
 * colour for freezing contents in freeze mode.
 */
using System;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using WelvoTor.CrewNerd;
using System.ComponentModel;
using System.Drawing;
using AutoSizeTest;
using View = Android.Views.View;

namespace WelvoTor.CrewNerd.Controls
{
    /// <summary>
    /// The cell fields always refer to the views made by the latest ConfigureViews call; the
    /// right-hand fields are only read while the row is two-column.
    /// </summary>
    public class DataRowBinder : IDisposable
    {
        /// <summary>
        /// Indexed by GPS signal strength minus one, six icons for strengths 1 to 6; the second
        /// array is used instead when SunlightDisplay is on.
        /// </summary>
        private readonly int[] cellImages = new int[] { Resource.Drawable.recording_1_black, Resource.Drawable.recording_2_black, Resource.Drawable.recording_3_black, Resource.Drawable.recording_4_black, Resource.Drawable.recording_5_black, Resource.Drawable.recording_gold };
        private readonly int[] cellImagesReversed = new int[] { Resource.Drawable.recording_1_white, Resource.Drawable.recording_2_white, Resource.Drawable.recording_3_white, Resource.Drawable.recording_4_white, Resource.Drawable.recording_5_white, Resource.Drawable.recording_gold_white };
        private AutoResizeTextView leftTitle;
        private RelativeLayout leftCell;
        private TextView leftSubtitle;
        private ImageView leftImage;

        private AutoResizeTextView rightTitle;
        private RelativeLayout rightCell;
        private TextView rightSubtitle;
        private ImageView rightImage;
        private readonly Activity activity;
        private readonly LayoutInflater inflater;
        private readonly DataRow dataRow;
        private readonly TableRow tableRow;
        private readonly float rowWeight;

        public DataRowBinder(Activity activity, LayoutInflater inflater, DataRow dataRow, TableRow tableRow, float rowWeight)
        {
            this.activity = activity;
            this.inflater = inflater;
            this.dataRow = dataRow;
            this.tableRow = tableRow;
            this.rowWeight = rowWeight;

            // Subscribed before the views are built; Dispose unsubscribes when the Row tab
            // replaces the binder.
            dataRow.PropertyChanged += DataRow_PropertyChanged;

            // ConfigureViews has to run first, since ResetRowDimensions and SetAllValues both use
            // the cell fields it assigns.
            ConfigureViews();
            ResetRowDimensions();

            SetAllValues();
        }

        /// <summary>
        /// Detaches from the DataRow; while attached, the DataRow's event keeps this binder and its
        /// views reachable and keeps updating them.
        /// </summary>
        public void Dispose()
        {
            dataRow.PropertyChanged -= DataRow_PropertyChanged;
        }

        /// <summary>
        /// Gives the row the full display width and its weight, then sizes the cells. Must follow
        /// ConfigureViews, which creates the cells.
        /// </summary>
        public void ResetRowDimensions()
        {
            Android.Graphics.Point size = new Android.Graphics.Point();
            activity.WindowManager.DefaultDisplay.GetSize(size);
            int screenWidth = size.X;

            tableRow.LayoutParameters = new TableRow.LayoutParams()
            {
                Width = screenWidth,
                Weight = rowWeight,
            };
            if (dataRow.TwoColumn)
            {
                // Each half gets width/2 - 1, e.g. 1080 px gives 539 + 539 and leaves 2 px.
                leftCell.LayoutParameters = new TableRow.LayoutParams()
                {
                    Width = screenWidth / 2 - 1
                };
                rightCell.LayoutParameters = new TableRow.LayoutParams()
                {
                    Width = screenWidth / 2 - 1
                };
            }
            else
            {
                // A single cell spans all three table columns that the two-column form uses for
                // left cell, divider and right cell.
                leftCell.LayoutParameters = new TableRow.LayoutParams()
                {
                    Span = 3,
                    Width = screenWidth
                };
            }
        }

        private void DataRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Sunlight mode changes both the normal text colour and the freeze highlight.
            Android.Graphics.Color textColor;
            Android.Graphics.Color freezeColor;
            if (Model.Instance.Settings.SunlightDisplay)
            {
                textColor = Android.Graphics.Color.Black;
                freezeColor = Android.Graphics.Color.DarkGoldenrod;
            }
            else
            {
                textColor = Android.Graphics.Color.White;
                freezeColor = Android.Graphics.Color.Yellow;
            }

            switch (e.PropertyName)
            {
                case nameof(DataRow.LeftTitle):
                    leftTitle.Text = dataRow.LeftTitle;

                    // The freeze colour is used only while the model is in freeze mode and this
                    // cell's contents are a freezing kind.
                    leftTitle.SetTextColor(
                        Model.Instance.IsInFreezeMode && Model.ContentFreezes(dataRow.LeftContents)
                        ? freezeColor
                        : textColor);
                    break;
                case nameof(DataRow.LeftSubtitle):
                    leftSubtitle.Text = dataRow.LeftSubtitle;
                    break;
                case nameof(DataRow.RightTitle):
                    // Right-hand notifications are ignored in single-column rows, whose right
                    // views are not in the row.
                    if (dataRow.TwoColumn)
                    {
                        rightTitle.Text = dataRow.RightTitle;
                        rightTitle.SetTextColor(
                            Model.Instance.IsInFreezeMode && Model.ContentFreezes(dataRow.RightContents)
                            ? freezeColor
                            : textColor);
                    }
                    break;
                case nameof(DataRow.RightSubtitle):
                    if (dataRow.TwoColumn)
                    {
                        rightSubtitle.Text = dataRow.RightSubtitle;
                    }
                    break;
                // Matched by string literal, not nameof, so these strings must equal the raised
                // PropertyName exactly.
                case "GpsSignalStrength":
                    SetGpsIndicator();
                    break;
                // A change to either cell's contents, the height flag or the column count rebuilds
                // the row from scratch: new views, new layout parameters, then all values.
                case nameof(DataRow.LeftContents):
                case nameof(DataRow.RightContents):
                case nameof(DataRow.DoubleHeight):
                case nameof(DataRow.TwoColumn):
                    ConfigureViews();
                    ResetRowDimensions();
                    SetAllValues();
                    break;
                case "IsVaakaConnected":
                    SetVaakaConnectionIndicator();
                    break;
                default:
                    // Any property name without a case here throws, so every name the DataRow
                    // raises needs one.
                    throw new InvalidOperationException("Unsupported property binding");
            }
        }

        private void ConfigureViews()
        {
            // Clears the previous children so that a rebuild does not append cells after the old
            // ones.
            tableRow.RemoveAllViews();

            Android.Graphics.Point size = new Android.Graphics.Point();
            activity.WindowManager.DefaultDisplay.GetSize(size);

#pragma warning disable CS0618 // Type or member is obsolete
            // Data is column 1
            leftCell = (RelativeLayout)inflater.Inflate(Resource.Layout.DataCell, null);
            leftCell.ImportantForAccessibility = ImportantForAccessibility.Yes;
            leftCell.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            leftTitle = leftCell.FindViewById<AutoResizeTextView>(Resource.Id.Title);
            leftSubtitle = leftCell.FindViewById<TextView>(Resource.Id.Subtitle);
            // Both cells find the icon by the same id because each inflates the same DataCell
            // layout; it stays hidden until SetGpsIndicator shows it.
            leftImage = leftCell.FindViewById<ImageView>(Resource.Id.leftGpsImage);
            leftImage.Visibility = ViewStates.Invisible;
            // Sunlight display forces white backgrounds and black text; otherwise the layout's own
            // colours remain.
            if (Model.Instance.Settings.SunlightDisplay)
            {
                leftCell.SetBackgroundColor(Android.Graphics.Color.White);
                leftTitle.SetBackgroundColor(Android.Graphics.Color.White);
                leftSubtitle.SetBackgroundColor(Android.Graphics.Color.White);
                leftTitle.SetTextColor(Android.Graphics.Color.Black);
                leftSubtitle.SetTextColor(Android.Graphics.Color.Black);
            }
            tableRow.AddView(leftCell);

            // Divider column between 1 and 2
            if (dataRow.TwoColumn)
            {
                View divider = inflater.Inflate(Resource.Layout.DataCellDivider, null);
                divider.ImportantForAccessibility = ImportantForAccessibility.Yes;
                divider.SetAccessibilityDelegate(new View.AccessibilityDelegate());
                if (Model.Instance.Settings.SunlightDisplay)
                {
                    divider.SetBackgroundColor(Android.Graphics.Color.Black);
                }
                tableRow.AddView(divider);
            }

            // Data is column 2
            if (dataRow.TwoColumn)
            {
                rightCell = (RelativeLayout)inflater.Inflate(Resource.Layout.DataCell, null);
                rightCell.ImportantForAccessibility = ImportantForAccessibility.Yes;
                rightCell.SetAccessibilityDelegate(new View.AccessibilityDelegate());
                rightTitle = rightCell.FindViewById<AutoResizeTextView>(Resource.Id.Title);
                rightSubtitle = rightCell.FindViewById<TextView>(Resource.Id.Subtitle);
                rightImage = rightCell.FindViewById<ImageView>(Resource.Id.leftGpsImage);
                rightImage.Visibility = ViewStates.Invisible;
                if (Model.Instance.Settings.SunlightDisplay)
                {
                    rightCell.SetBackgroundColor(Android.Graphics.Color.White);
                    rightTitle.SetBackgroundColor(Android.Graphics.Color.White);
                    rightSubtitle.SetBackgroundColor(Android.Graphics.Color.White);
                    rightTitle.SetTextColor(Android.Graphics.Color.Black);
                    rightSubtitle.SetTextColor(Android.Graphics.Color.Black);
                }
                tableRow.AddView(rightCell);
            }
        }

        /// <summary>
        /// Each title assignment goes through AutoResizeTextView and so also refits its font; text
        /// colours are not set here, only in DataRow_PropertyChanged.
        /// </summary>
        private void SetAllValues()
        {
            SetGpsIndicator();
            leftTitle.Text = dataRow.LeftTitle;
            leftSubtitle.Text = dataRow.LeftSubtitle;
            if (dataRow.TwoColumn)
            {
                rightTitle.Text = dataRow.RightTitle;
                rightSubtitle.Text = dataRow.RightSubtitle;
            }
        }

        private void SetGpsIndicator()
        {
            int[] images = Model.Instance.Settings.SunlightDisplay ? cellImagesReversed : cellImages;
            if (dataRow.LeftContents == CellContents.GpsSignalStrength)
            {
                leftImage.Visibility = ViewStates.Visible;
                // Strength 3 gives index 2, the third icon; a GpsSignalStrength outside 1 to 6
                // would index outside the array and throw.
                leftImage.SetImageResource(images[Model.Instance.GpsSignalStrength - 1]);

            }
            else
            {
                leftImage.Visibility = ViewStates.Invisible;
            }

            if (dataRow.TwoColumn)
            {
                if (dataRow.RightContents == CellContents.GpsSignalStrength)
                {
                    rightImage.Visibility = ViewStates.Visible;
                    rightImage.SetImageResource(images[Model.Instance.GpsSignalStrength - 1]);
                }
                else
                {
                    rightImage.Visibility = ViewStates.Invisible;
                }
            }
        }

        /// <summary>
        /// On a connection change, resets the subtitle of each stroke-rate cell to
        /// Settings.StrokeRateUnits; other cells keep their text.
        /// </summary>
        private void SetVaakaConnectionIndicator()
        {
            if (dataRow.LeftContents == CellContents.StrokeRate)
            {
                leftSubtitle.Text = Settings.StrokeRateUnits;
            }

            if (dataRow.TwoColumn && dataRow.RightContents == CellContents.StrokeRate)
            {
                rightSubtitle.Text = Settings.StrokeRateUnits;
            }
        }
    }
}
