// Stand-in for the CSharpWin capture library, which can't be had here: only the base colour table
// of the capture toolbar, with the five colours that a derived table overrides.
using System.Drawing;

namespace CSharpWin
{
    public class CaptureImageToolColorTable
    {
        public virtual Color BorderColor
        {
            get { return Color.FromArgb(65, 173, 236); }
        }

        public virtual Color BackColorNormal
        {
            get { return Color.FromArgb(229, 243, 251); }
        }

        public virtual Color BackColorHover
        {
            get { return Color.FromArgb(65, 173, 236); }
        }

        public virtual Color BackColorPressed
        {
            get { return Color.FromArgb(24, 142, 206); }
        }

        public virtual Color ForeColor
        {
            get { return Color.FromArgb(12, 83, 124); }
        }
    }
}
