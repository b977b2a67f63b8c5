using System.Drawing;

namespace TaxIM.CaptureImage
{
    /// <summary>
    /// Professional截图工具栏颜色表。
    /// </summary>
    public class ProfessionalCaptureImageToolColorTable :
        CSharpWin.CaptureImageToolColorTable
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        public ProfessionalCaptureImageToolColorTable()
        {
        }

        /// <summary>
        /// 获得按钮边框颜色。
        /// </summary>
        public override Color BorderColor
        {
            get
            {
                return _borderColor;
            }
        }

        /// <summary>
        /// 获得按钮正常状态下背景颜色。
        /// </summary>
        public override Color BackColorNormal
        {
            get
            {
                return _backColorNormal;
            }
        }

        /// <summary>
        /// 获得按钮鼠标悬停状态下背景颜色。
        /// </summary>
        public override Color BackColorHover
        {
            get
            {
                return _backColorHover;
            }
        }

        /// <summary>
        /// 获得按钮按下状态下背景颜色。
        /// </summary>
        public override Color BackColorPressed
        {
            get
            {
                return _backColorPressed;
            }
        }

        /// <summary>
        /// 获得按钮前景颜色。
        /// </summary>
        public override Color ForeColor
        {
            get
            {
                return _foreColor;
            }
        }

        /// <summary>
        /// The three-argument FromArgb sets alpha to 255, so all colours here are fully opaque.
        /// Being static readonly, they are built once and shared by every instance.
        /// </summary>
        static readonly Color _borderColor = Color.FromArgb(106, 255, 34);

        static readonly Color _backColorNormal = Color.FromArgb(221, 255, 205);

        /// <summary>
        /// Hover uses the same colour as the border, so on hover the border merges into the
        /// background.
        /// </summary>
        static readonly Color _backColorHover = Color.FromArgb(106, 255, 34);

        /// <summary>
        /// Pressed (74,226,0) is darker than normal (221,255,205), so a press reads as a deeper
        /// shade of the same green.
        /// </summary>
        static readonly Color _backColorPressed = Color.FromArgb(74, 226, 0);

        static readonly Color _foreColor = Color.FromArgb(41, 126, 0);
    }
}
