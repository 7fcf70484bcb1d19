// Small support types of the control: the control initializer, globals, the empty text, the designer
// (a plain ControlDesigner) and BetterListViewLicenseProvider, a stand-in licence provider that grants no
// licence.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ComponentOwl.BetterListView
{
    /// <summary>Sets up a new control for drawing.</summary>
    internal static class ControlInitializer
    {
        /// <summary>Makes the control paint itself, from its off-screen buffer.</summary>
        public static void Initialize(BetterListViewBase control)
        {
            control.InitializeStyles();
        }
    }

    /// <summary>Settings shared by all the controls.</summary>
    internal static class BetterListViewGlobals
    {
        /// <summary>Whether the code runs inside a designer (Visual Studio's form designer).</summary>
        public static bool IsInDesignMode()
        {
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
        }
    }

    /// <summary>Text shown in the content area when the control has no items.</summary>
    [Serializable]
    public struct BetterListViewEmptyText : IEquatable<BetterListViewEmptyText>
    {
        public static readonly BetterListViewEmptyText Empty = new BetterListViewEmptyText();

        private readonly string text;
        private readonly Font font;
        private readonly Color color;

        public BetterListViewEmptyText(string text, Font font, Color color)
        {
            this.text = text;
            this.font = font;
            this.color = color;
        }

        public string Text
        {
            get { return this.text ?? string.Empty; }
        }

        /// <summary>Font of the text; the default control font when none is given.</summary>
        public Font Font
        {
            get { return this.font ?? Control.DefaultFont; }
        }

        /// <summary>Color of the text; gray text when none is given.</summary>
        public Color Color
        {
            get { return this.color.IsEmpty ? SystemColors.GrayText : this.color; }
        }

        public bool IsEmpty
        {
            get { return string.IsNullOrEmpty(this.text); }
        }

        public bool Equals(BetterListViewEmptyText other)
        {
            return string.Equals(Text, other.Text) && Equals(this.font, other.font) && this.color == other.color;
        }

        public override bool Equals(object obj)
        {
            return obj is BetterListViewEmptyText && Equals((BetterListViewEmptyText)obj);
        }

        public override int GetHashCode()
        {
            return Text.GetHashCode() ^ this.color.GetHashCode();
        }

        public static bool operator ==(BetterListViewEmptyText left, BetterListViewEmptyText right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(BetterListViewEmptyText left, BetterListViewEmptyText right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>Designer of the control.</summary>
    public class BetterListViewDesigner : ControlDesigner
    {
    }

    /// <summary>License provider named by the control; it grants no license.</summary>
    public class BetterListViewLicenseProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            return null;
        }
    }
}
