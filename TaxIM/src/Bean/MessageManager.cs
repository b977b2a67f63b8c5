using System;
using System.Collections;
namespace TaxIM.Bean
{
    //处理Message的类,将前台控件中的数据缓存在此类中.
    public class MessageManager
    {
        private string _msgContext;//消息内容.
         private int _fontSize;//消息字体大小.
        private string[] _colorArray;//消息字体颜色.
        private System.Drawing.Color _fontColor;
        private string _colorStr;
        private string _author;//发送消息作者.
        private ArrayList _captureSendBeanList;//截图数据缓存.


        /// <summary>
        /// 构造方法,当消息为文字与截图混合时用该方法
        /// </summary>
        /// <param name="msgContext">消息内容</param>
        /// <param name="author">消息作者</param>
        /// <param name="captureSendBeanList">截图数据缓存</param>
        public MessageManager(string msgContext, int fontSize, string[] colorArray, string author,ArrayList captureSendBeanList)
        {
            this._msgContext = msgContext;
            this._fontSize = fontSize;
            this._colorArray = colorArray;
            this._author = author;
            this._captureSendBeanList = captureSendBeanList;
            // create() reads _colorArray, so every field it uses must be assigned before this
            // call.
            create();
        }

        /// <summary>
        /// 构造方法,当消息只为文字时用该方法
        /// </summary>
        /// <param name="msgContext">消息内容</param>
        /// <param name="fontSize">消息字体大小</param>
        /// <param name="colorArray">消息字体颜色,由 ARGB四个数组成</param>
        /// <param name="author">消息作者</param>
        public MessageManager(string msgContext, int fontSize, string[] colorArray, string author)
        {
            // CaptureSendBeanList stays null with this constructor and with the two-argument one.
            this._msgContext = msgContext;
            this._fontSize = fontSize;
            this._colorArray = colorArray;
            this._author = author;
            create();
        }

        /// <summary>
        /// 构造方法,使用默认字体大小与灰色文字
        /// </summary>
        public MessageManager(string msgContext,string author) 
        {
            // GrayText is read when this runs, so the colour follows the current Windows colour
            // settings rather than a fixed value.
            this._msgContext = msgContext;
            this._fontSize = 12;
            this._fontColor = System.Drawing.SystemColors.GrayText;
            this._author = author;
            this._colorArray = new String[4];
            this._colorArray[0] = _fontColor.A.ToString();
            this._colorArray[1] = _fontColor.R.ToString();
            this._colorArray[2] = _fontColor.G.ToString();
            this._colorArray[3] = _fontColor.B.ToString();

            foreach (string color in _colorArray)
            {
                _colorStr = _colorStr + color + ",";
            }
            // Drops the trailing comma, e.g. "255,128,0,0," becomes "255,128,0,0".
            _colorStr = _colorStr.Substring(0, _colorStr.Length - 1);
        }

        /// <summary>
        /// 处理选择颜色
        /// </summary>
        private void create()
        {
            // Entries are read in A, R, G, B order. This throws if the array is null, has fewer
            // than four entries or holds non-integer text; FromArgb throws for values outside 0 to
            // 255.
            this._fontColor = System.Drawing.Color.FromArgb(int.Parse(_colorArray[0]), int.Parse(_colorArray[1]), int.Parse(_colorArray[2]), int.Parse(_colorArray[3]));
            // _colorStr starts as null, and null + string yields the string, so the first pass
            // gives "255," rather than ",255,".
            foreach(string color in _colorArray){
                _colorStr = _colorStr + color + ",";
            }
            _colorStr = _colorStr.Substring(0, _colorStr.Length - 1);
        }



        /// <summary>
        /// 获得字符消息
        /// </summary>
        public string MsgContext
        {
            get { return _msgContext; }
        }
        /// <summary>
        /// 获得消息作者
        /// </summary>
        public string Author
        {
            get { return _author; }
        }
        /// <summary>
        /// 获得整条消息的颜色值
        /// </summary>
        public string ColorStr
        {
            get { return _colorStr; }
        }
        /// <summary>
        /// 获得消息颜色值数组
        /// </summary>
        public string[] ColorArray
        {
            get { return _colorArray; }
        }
        /// <summary>
        /// 获得整条消息的颜色
        /// </summary>
        public System.Drawing.Color FontColor
        {
            get { return _fontColor; }
        }
        /// <summary>
        /// 获得整条消息大小
        /// </summary>
        public int FontSize
        {
            get { return _fontSize; }
        }
        /// <summary>
        /// 获得截图缓存数据
        /// </summary>
        public ArrayList CaptureSendBeanList
        {
            // Returns the list that was passed in, not a copy.
            get { return _captureSendBeanList; }
        }
    }
}
