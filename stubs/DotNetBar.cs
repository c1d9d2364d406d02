// Stand-in for the DotNetBar control library that the window designer code uses (Reflex, Bitmask,
// ChunkClonner). Each control is the nearest Windows Forms control; the style and colour-scheme
// settings the designers make are kept on plain holders. PanelEx paints its Style border,
// ExpandablePanel draws a title bar with TitleText and folds to it, GroupPanel shows its Text.
using System.Drawing;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public enum eDotNetBarStyle { Office2007 }
    public enum eColorSchemePart { PanelBackground, PanelBackground2, PanelBorder, PanelText, BarDockedBorder, ItemBorder, ItemText }
    public enum eBorderType { None, SingleLine, RaisedInner }
    public enum eStyleBorderType { None, Solid }
    public enum eCornerType { Square, Rounded }
    public enum eStyleTextAlignment { Near, Center, Far }

    public class ColorScheme
    {
        public Color ItemDesignTimeBorder;
    }

    /// <summary>A colour given as a part of the colour scheme.</summary>
    public class ItemStyleColor
    {
        public eColorSchemePart ColorSchemePart;
    }

    /// <summary>The look of a PanelEx, or of an ExpandablePanel's title bar.</summary>
    public class ItemStyle
    {
        public StringAlignment Alignment;
        public ItemStyleColor BackColor1 = new ItemStyleColor();
        public ItemStyleColor BackColor2 = new ItemStyleColor();
        public ItemStyleColor BorderColor = new ItemStyleColor();
        public ItemStyleColor ForeColor = new ItemStyleColor();
        public eBorderType Border;
        public int GradientAngle;
    }

    /// <summary>The look of a GroupPanel, and the border of a TextBoxX.</summary>
    public class ElementStyle
    {
        public string Class;
        public eColorSchemePart BackColorSchemePart, BackColor2SchemePart, BorderColorSchemePart, TextColorSchemePart;
        public int BackColorGradientAngle, CornerDiameter;
        public eStyleBorderType BorderBottom, BorderLeft, BorderRight, BorderTop;
        public int BorderBottomWidth, BorderLeftWidth, BorderRightWidth, BorderTopWidth;
        public eCornerType CornerType;
        public eStyleTextAlignment TextAlignment, TextLineAlignment;
    }

    public class PanelEx : Panel
    {
        public ColorScheme ColorScheme = new ColorScheme();
        public eDotNetBarStyle ColorSchemeStyle;
        public ItemStyle Style = new ItemStyle();

        public Color CanvasColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Style.Border != eBorderType.None)
                ControlPaint.DrawBorder(e.Graphics, ClientRectangle, SystemColors.ControlDark,
                    Style.Border == eBorderType.SingleLine ? ButtonBorderStyle.Solid : ButtonBorderStyle.Outset);
        }
    }

    /// <summary>
    /// A panel with a title bar showing TitleText; clicking the bar, or setting Expanded, folds the
    /// panel to its bar and back. Folding only shrinks the panel: the children stay visible
    /// controls, so a folded panel's UserControls still raise Load.
    /// </summary>
    public class ExpandablePanel : PanelEx
    {
        public ItemStyle TitleStyle = new ItemStyle();
        private string titleText = "";
        private bool expanded = true, autoSize;
        private int height;
        private const int TitleHeight = 26;

        private Label title = new Label();

        public ExpandablePanel()
        {
            // Docked children are laid out below the title bar, a label kept in front of them so
            // that a collapsed panel shows only the bar.
            Padding = new Padding(0, TitleHeight, 0, 0);
            title.Height = TitleHeight;
            title.BackColor = SystemColors.ActiveCaption;
            title.ForeColor = SystemColors.ActiveCaptionText;
            title.Click += delegate { Expanded = !Expanded; };
            Controls.Add(title);
        }

        public string TitleText
        {
            get { return titleText; }
            set { titleText = value; ShowTitle(); }
        }

        public bool Expanded
        {
            get { return expanded; }
            set
            {
                if (value == expanded) return;
                expanded = value;
                if (!expanded)
                {
                    autoSize = AutoSize;
                    height = Height;
                    AutoSize = false;
                    Height = TitleHeight;
                }
                else
                {
                    Height = height;
                    AutoSize = autoSize;
                }
                ShowTitle();
            }
        }

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            title.Width = Width;
        }

        private void ShowTitle()
        {
            title.Text = (expanded ? "- " : "+ ") + titleText;
            title.TextAlign = TitleStyle.Alignment == StringAlignment.Near ? ContentAlignment.MiddleLeft
                : TitleStyle.Alignment == StringAlignment.Far ? ContentAlignment.MiddleRight : ContentAlignment.MiddleCenter;
        }
    }

    public class ButtonX : Button
    {
    }
}

namespace DevComponents.DotNetBar.Controls
{
    public class TextBoxX : TextBox
    {
        public ElementStyle Border = new ElementStyle();
    }

    public class GroupPanel : GroupBox
    {
        public eDotNetBarStyle ColorSchemeStyle;
        public ElementStyle Style = new ElementStyle();

        public Color CanvasColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }
    }
}
