/*
 * A drop-down list that draws each ColorInfo item as a small color swatch followed by its text,
 * and lets callers select by item, text or color. The constructor switches the combo box to
 * owner-drawn fixed rows and hooks OnDrawItem, which paints each row. The properties cast list
 * items to ColorInfo, so every item added must be one. The text and color setters select the first
 * matching item and leave the selection unchanged when none matches.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace torralia.core
{
    public class ColorPicker : System.Windows.Forms.ComboBox
    {
        public ColorPicker()
            : base()
        {
            this.DropDownStyle = ComboBoxStyle.DropDownList;
            // Owner-drawn mode is what makes DrawItem fire for every row; without it OnDrawItem is
            // never called.
            this.DrawMode = DrawMode.OwnerDrawFixed;
            this.DrawItem += new DrawItemEventHandler(OnDrawItem);
        }

        protected void OnDrawItem(object sender, DrawItemEventArgs e)
        {
            // make sure any items exist.
            if (e.Index < 0)
            {
                // Index is negative when there is no item to paint, such as in an empty list.
                return;
            }

            // This cast throws if an item that is not a ColorInfo was added.
            ColorInfo sci = (ColorInfo)this.Items[e.Index];
            
            // this call will draw the highlighted or selected states.
            e.DrawBackground();
            // on top of that draw our rectangle.
            Rectangle r = new Rectangle();
            // The swatch is 14 px wide and inset 2 px left and 1 px top, so bounds at (0,0) with
            // height 16 give a 14x13 swatch at (2,1).
            r.X = e.Bounds.X + 2;
            r.Y = e.Bounds.Y + 1;
            r.Width = 14;
            r.Height = e.Bounds.Height - 3;
            // A transparent entry gets no swatch, only the blank gap.
            if (sci.Color.ToArgb() != Color.Transparent.ToArgb())
            {
                e.Graphics.FillRectangle(new SolidBrush(sci.Color), r);
                e.Graphics.DrawRectangle(SystemPens.WindowText, r);
            }
            r = new Rectangle();
            // The text starts at X+18, which leaves a 2 px gap after the swatch's right edge at
            // X+16.
            r.X = e.Bounds.X + 4 + 14;
            r.Y = e.Bounds.Y + 1;
            r.Width = e.Bounds.Width - 10 - 14;
            r.Height = e.Bounds.Height - 3;

            // White text contrasts with the highlight background that DrawBackground paints for
            // selected rows.
            if ((e.State & DrawItemState.Selected) != 0)
            {
                e.Graphics.DrawString(sci.Text, SystemFonts.DefaultFont, Brushes.White, r);
            }
            else
            {
                e.Graphics.DrawString(sci.Text, SystemFonts.DefaultFont, Brushes.Black, r);
            }

            if ((e.State & DrawItemState.NoFocusRect) == 0)
            {
                e.DrawFocusRectangle();
            }
        }

        /// <summary>
        /// Gets/sets current selected item.
        /// </summary>
        public ColorInfo SelectedItem
        {
            get { return (ColorInfo)base.SelectedItem; }
            set { base.SelectedItem = value; }
        }

        /// <summary>
        /// Gets/sets text of the selected item.
        /// </summary>
        public string SelectedText
        {
            get
            {
                if (SelectedIndex >= 0)
                {
                    return SelectedItem.Text;
                }
                return string.Empty;
            }
            set
            {
                for (int i = 0; i < this.Items.Count; i++)
                {
                    if (((ColorInfo)this.Items[i]).Text == value)
                    {
                        this.SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Gets/sets value of the selected item.
        /// </summary>
        public System.Drawing.Color SelectedValue
        {
            get
            {
                if (SelectedIndex >= 0)
                {
                    return SelectedItem.Color;
                }
                // White is returned when nothing is selected, so this getter cannot tell that case
                // from a white item.
                return System.Drawing.Color.White;
            }
            set
            {
                for (int i = 0; i < this.Items.Count; i++)
                {
                    // Color equality also compares names, so Color.Red does not match
                    // Color.FromArgb(255, 0, 0).
                    if (((ColorInfo)this.Items[i]).Color == value)
                    {
                        this.SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Helper class for color/text/value triplets
        /// </summary>
        public class ColorInfo
        {
            public string Text { get; set; }
            public Color Color { get; set; }
            public string Key { get; set; }

            public ColorInfo(string text, Color color, string key)
            {
                this.Text = text;
                this.Color = color;
                this.Key = key;
            }
        }
    }
}
