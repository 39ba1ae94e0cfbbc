/*
 * Renders an ASP.NET pager as an HTML table with a block of PageWidth numbered page links, framed
 * by first, previous-block, next-block and last buttons drawn as text or images, where every link
 * posts back to this control. Render works out the page count and the current block from
 * TotalCount, PageSize, PageWidth and CurrentPage, and calls PagingButtonGen to draw each button
 * as active or inactive. A click posts back the target page number, RaisePostBackEvent stores it
 * in CurrentPage, and then it raises PageIndexChanged so the page can rebind its data.
 * SaveViewState and LoadViewState carry only the four numeric settings across postbacks. The text,
 * image and alignment settings live only in fields, so they return to the constructor defaults on
 * a new request unless they are set again.
 */
namespace BlogWiki.Poc.WebParts
{
    using System;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    /// <summary>
    /// 페이징 설정 클래스
    /// </summary>
    /// 
    [
        DefaultProperty("ID"),
        ToolboxData("<{0}:CustPageCntrl runat=server></{0}:CustPageCntrl>")
    ]
    public class CustPageCntrl : WebControl, IPostBackEventHandler
    {

        #region Enum value

        public enum ePageVisible
        {
            True = 0,
            False = 1
        }

        /// <summary>
        /// 페이지 이동 버튼 타입.
        /// </summary>
        public enum PagingFormat
        {
            /// <summary>
            /// Text draws the buttons from First, PrevPage, NextPage and Last; Image draws img tags
            /// from the matching *ImageUrl properties instead.
            /// </summary>
            Text = 0,
            Image = 1,
        }

        /// <summary>
        /// Handler signature for PageIndexChanged; e carries the page number that
        /// RaisePostBackEvent has already stored in CurrentPage.
        /// </summary>
        public delegate void PageIndexChangeEventHandler(object sender, PageIndexEventArgs e);
        #endregion Enum value


        #region private member variable

        /// <summary>
        /// Page Index를 변경 시에 발생하는 이벤트 핸들러
        /// </summary>
        public event PageIndexChangeEventHandler PageIndexChanged;

        /// <summary>
        /// When true, Render adds side cells showing "current / total" pages on the left and the
        /// total caption and row count on the right.
        /// </summary>
        private bool _bPageVisible;
        private int _ncurrentPage;
        private int _npageSize;
        private int _npageWidth;
        /// <summary>
        /// Backing value of PagingType: 0 means text buttons and 1 means image buttons.
        /// </summary>
        private int _nPagingFormatValue;
        private int _nTotalCount;
        /// <summary>
        /// Written only by Render, so TotalPage reads 0 on this instance until the control has
        /// rendered.
        /// </summary>
        private int _ntotalPage;
        /// <summary>
        /// Composite format with {0} for the label; PagingButtonGen uses it for an inactive text
        /// button.
        /// </summary>
        private string _sDeActivateTextFormat;
        private string _sFirst;
        private string _sFirstActivateImageUrl;
        private string _sFirstDeActivateImageUrl;
        /// <summary>
        /// Composite format with {0} for the image URL of an image-mode button.
        /// </summary>
        private string _sHtmlImageFormat;
        private string _sLast;
        private string _sLastActivateImageUrl;
        private string _sLastDeActivateImageUrl;
        private string _sNextActivateImageUrl;
        private string _sNextDeActivateImageUrl;
        private string _sNextPage;
        private string _sPrevActivateImageUrl;
        private string _sPrevDeActivateImageUrl;
        private string _sPrevPage;
        private string _sTotalCaption;
        /// <summary>
        /// Written into the middle cell's align attribute, but only when _bPageVisible is false.
        /// </summary>
        private string _CtrlAlign;
        #endregion private member variable


        #region Constructor

        /// <summary>
        /// 기본 생성자
        /// </summary>
        public CustPageCntrl()
        {
            // Defaults are text buttons, 10 rows per page, 10 links per block and page 1 of 100
            // rows, so a pager with no settings shows pages 1-10.
            this._nPagingFormatValue = 0;
            this._sFirst = "<<";
            this._sPrevPage = "<";
            this._sLast = ">>";
            this._sNextPage = ">";
            this._sFirstActivateImageUrl = "";
            this._sFirstDeActivateImageUrl = "";
            this._sPrevActivateImageUrl = "";
            this._sPrevDeActivateImageUrl = "";
            this._sLastActivateImageUrl = "";
            this._sLastDeActivateImageUrl = "";
            this._sNextActivateImageUrl = "";
            this._sNextDeActivateImageUrl = "";
            this._npageSize = 10;
            this._npageWidth = 10;
            this._ntotalPage = 0;
            this._ncurrentPage = 1;
            this._nTotalCount = 100;
            this._sTotalCaption = "Total:";
            this._sHtmlImageFormat = "<img src=\"{0}\" border=0 align=\"absmiddle\">";
            this._sDeActivateTextFormat = "<font color=silver> {0} </font>";
            this._bPageVisible = false;
            this._CtrlAlign = "center";
        }

        #endregion Constructor


        #region Override Function

        /// <summary>
        /// 상태 로드 함수
        /// </summary>
        /// <param name="savedState">상태 정보</param>
        protected override void LoadViewState(object savedState)
        {
            // The base call restores ViewState first; the int casts below read the four keys that
            // SaveViewState wrote on the previous request and depend on them being present.
            base.LoadViewState(savedState);

            // Because view state loads before postback events, these values are back in place when
            // RaisePostBackEvent runs.
            this.PageSize = (int)this.ViewState["PageSize"];
            this.PageWidth = (int)this.ViewState["PageWidth"];
            this.CurrentPage = (int)this.ViewState["CurrentPage"];
            this.TotalCount = (int)this.ViewState["TotalCount"];
        }

        /// <summary>
        /// Draws a button in its active form by passing nGubn 1 to the full overload.
        /// </summary>
        private string PagingButtonGen(string item, string sActivateImg, string sDeActivateImg)
        {
            return this.PagingButtonGen(item, 1, sActivateImg, sDeActivateImg);
        }

        /// <summary>
        /// nGubn 2 selects the inactive form and any other value the active one. In text mode item
        /// is the label itself; in image mode item is ignored and replaced by the matching image
        /// URL.
        /// </summary>
        private string PagingButtonGen(string item, int nGubn, string sActivateImg, string sDeActivateImg)
        {
            if (this.PagingType == PagingFormat.Text)
            {
                if (nGubn == 2)
                {
                    // An inactive text button is the label inside _sDeActivateTextFormat, and the
                    // caller writes it with no anchor around it.
                    return string.Format(this._sDeActivateTextFormat, item);
                }
                else
                    return item;
            }
            else
            {
                if (nGubn == 2)
                {
                    item = sDeActivateImg;
                }
                else
                {
                    item = sActivateImg;
                }
                // Returns only the img tag; the caller decides whether an anchor wraps it.
                return string.Format(this._sHtmlImageFormat, item);
            }
        }

        /// <summary>
        /// HTML 로 랜더링 하는 함수
        /// </summary>
        /// <param name="output">HTML output용 HtmlTextWriter</param>
        protected override void Render(HtmlTextWriter output)
        {
            // Nothing at all is written when TotalCount is 0 or CurrentPage is 0.
            if (this.TotalCount != 0)
            {
                // Ceiling division: 95 rows at PageSize 10 gives 9 + 1 = 10 pages, and 100 rows
                // gives exactly 10. PageSize is a divisor here, so it must be nonzero.
                if ((this.TotalCount % this.PageSize) == 0)
                {
                    this._ntotalPage = this.TotalCount / this.PageSize;
                }
                else
                {
                    this._ntotalPage = (this.TotalCount / this.PageSize) + 1;
                }
                if (this.CurrentPage != 0)
                {
                    int nPrevBlockLastPage;
                    // nPrevBlockLastPage is the last page of the previous block, so the current
                    // block starts at nPrevBlockLastPage + 1. With width 10, page 10 gives 0
                    // (pages 1-10), and page 11 or 15 gives 10 (pages 11-20).
                    if ((this.CurrentPage % this.PageWidth) == 0)
                    {
                        // Subtracting one PageWidth keeps the last page of a block inside that
                        // block: page 20 at width 10 gives 20 - 10 = 10, so the block is pages
                        // 11-20.
                        nPrevBlockLastPage = ((this.CurrentPage / this.PageWidth) * this.PageWidth) - this.PageWidth;
                    }
                    else
                    {
                        nPrevBlockLastPage = (this.CurrentPage / this.PageWidth) * this.PageWidth;
                    }
                    // First page of the following block, e.g. 10 + 10 + 1 = 21. Next links to it,
                    // and Next is drawn inactive once this passes the page count.
                    int nNextBlockFirstPage = (nPrevBlockLastPage + this.PageWidth) + 1;
                    // CssClass from WebControl is copied into the table's class attribute.
                    output.Write("<table cellSpacing=\"0\" cellPadding=\"0\" width=\"100%\" align=\"center\" border=\"0\" class=\"" + this.CssClass + "\">\n");
                    output.Write("  <tr>\n");
                    // With PageVisible the cells are 20% / 60% / 20% with counters on the sides;
                    // otherwise two 1% spacer cells frame a 100% cell aligned by CntrAlign.
                    if (this._bPageVisible)
                    {
                        output.Write("    <td align=\"left\" width=\"20%\" valign=\"center\">&nbsp;<B><font color = \"#2DA7AC\">" + this.CurrentPage + "</font> / " + this._ntotalPage + "</B> <font color=\"silver\">Page</font></td>\n");
                        output.Write("    <td align=\"center\" width=\"60%\" valign=\"center\">\n");
                    }
                    else
                    {
                        output.Write("    <td width=\"1%\"></td>\n");
                        output.Write("    <td align=\"" + this._CtrlAlign + "\" width=\"100%\" valign=\"center\">\n");
                    }
                    // The first block has no earlier block, so First and Prev are drawn inactive
                    // with no links. Otherwise First posts back page 1 and Prev posts back the
                    // last page of the previous block, e.g. page 15 at width 10 goes to page 10.
                    if (nPrevBlockLastPage == 0)
                    {
                        output.Write(this.PagingButtonGen(this.First, 2, this.FirstActivateImageUrl, this.FirstDeActivateImageUrl));
                        output.Write(" ");
                        output.Write(this.PagingButtonGen(this.PrevPage, 2, this.PrevActivateImageUrl, this.PrevDeActivateImageUrl));
                    }
                    else
                    {
                        output.Write("<a href=\"");
                        // GetPostBackClientHyperlink builds a javascript: href that posts the form
                        // back to this control with the given argument, which then arrives in
                        // RaisePostBackEvent.
                        output.Write(this.Page.ClientScript.GetPostBackClientHyperlink(this, "1"));
                        output.Write("\">");
                        output.Write(this.PagingButtonGen(this.First, this.FirstActivateImageUrl, this.FirstDeActivateImageUrl));
                        output.Write("</a>");
                        output.Write(" ");
                        output.Write("<a href=\"");
                        output.Write(this.Page.ClientScript.GetPostBackClientHyperlink(this, nPrevBlockLastPage.ToString()));
                        output.Write("\">");
                        output.Write(this.PagingButtonGen(this.PrevPage, this.PrevActivateImageUrl, this.PrevDeActivateImageUrl));
                        output.Write("</a>");
                    }
                    output.Write(" ");
                    // The numbered links sit inside a span whose id is the control's ID.
                    output.Write("<span id=\"" + this.ID + "\">");
                    int nBlockFirstPage = nPrevBlockLastPage + 1;
                    // Writes at most PageWidth numbers and never past the last page: with 23
                    // pages, width 10 and page 22, it writes 21, 22 and 23.
                    for (int i = nBlockFirstPage; i < (nBlockFirstPage + this.PageWidth) && i <= this._ntotalPage; i++)
                    {
                        // The current page is written as bold plain text rather than as a link.
                        if (i == this.CurrentPage)
                        {
                            output.Write("<B>");
                            output.Write(i);
                            output.Write("</B> ");
                        }
                        else
                        {
                            output.Write("<a href=\"");
                            output.Write(this.Page.ClientScript.GetPostBackClientHyperlink(this, i.ToString()));
                            output.Write("\">");
                            output.Write(i);
                            output.Write("</a>");
                            output.Write(" ");
                        }
                        if (i == this._ntotalPage)
                        {
                            break;
                        }
                    }
                    output.Write("</span>");
                    // Next and Last are drawn inactive when no later block exists, e.g. 10 pages,
                    // width 10, page 5 gives 21 > 10. Otherwise Next posts back
                    // nNextBlockFirstPage and Last posts back the page count.
                    if (nNextBlockFirstPage > this._ntotalPage)
                    {
                        output.Write(this.PagingButtonGen(this.NextPage, 2, this.NextActivateImageUrl, this.NextDeActivateImageUrl));
                        output.Write(" ");
                        output.Write(this.PagingButtonGen(this.Last, 2, this.LastActivateImageUrl, this.LastDeActivateImageUrl));
                    }
                    else
                    {
                        output.Write("<a href=\"");
                        output.Write(this.Page.ClientScript.GetPostBackClientHyperlink(this, nNextBlockFirstPage.ToString()));
                        output.Write("\">");
                        output.Write(this.PagingButtonGen(this.NextPage, this.NextActivateImageUrl, this.NextDeActivateImageUrl));
                        output.Write("</a>");
                        output.Write(" ");
                        output.Write("<a href=\"");
                        output.Write(this.Page.ClientScript.GetPostBackClientHyperlink(this, this._ntotalPage.ToString()));
                        output.Write("\">");
                        output.Write(this.PagingButtonGen(this.Last, this.LastActivateImageUrl, this.LastDeActivateImageUrl));
                        output.Write("</a>");
                    }
                    output.Write("    </td>\n");
                    if (this._bPageVisible)
                    {
                        // TotalCaption and TotalCount are written as given, opposite the page
                        // counter.
                        output.Write("    <td width=\"20%\" align=\"right\"><B>" + this.TotalCaption + " <font color = \"#2DA7AC\">" + this.TotalCount + "</font></B>&nbsp;</td>\n");
                    }
                    else
                    {
                        output.Write("    <td width=\"1%\" align=\"right\">&nbsp;</td>\n");
                    }
                    output.Write("  </tr>\n");
                    output.Write("</table>");
                }
            }
        }

        /// <summary>
        /// 상태 저장 함수
        /// </summary>
        /// <returns>저장 될 상태값</returns>
        protected override object SaveViewState()
        {
            // The values go into ViewState before base.SaveViewState serializes it, so they are
            // part of the saved state that LoadViewState reads back.
            this.ViewState["PageSize"] = this.PageSize;
            this.ViewState["PageWidth"] = this.PageWidth;
            this.ViewState["CurrentPage"] = this.CurrentPage;
            this.ViewState["TotalCount"] = this.TotalCount;
            return base.SaveViewState();
        }

        #endregion Override Function

        #region Property

        /// <summary>
        /// 현재 Page의 Index를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("현재 Page의 Index를 설정하거나 얻어 오는 속성"),
        Browsable(true)
        ]
        public int CurrentPage
        {
            // 1-based page number; Render highlights it, and RaisePostBackEvent overwrites it with
            // the page from the clicked link.
            get { return this._ncurrentPage; }
            set { this._ncurrentPage = value; }
        }

        /// <summary>
        /// 현재 페이징 되어 있는 데이타의 위치를 얻어오는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("현재 페이징 되어 있는 데이타의 위치를 얻어오는 속성"),
        Browsable(true)
        ]
        public int CurrentPageDataIndex
        {
            // Zero-based index of the first row on the current page: page 3 with PageSize 10 gives
            // (3 - 1) * 10 = 20.
            get { return ((this._ncurrentPage - 1) * this._npageSize); }
        }

        /// <summary>
        /// 처음페이지로 이동하는 속성
        /// </summary>
        [
        Category("Paging 텍스트"),
        Browsable(true)
        ]
        public string First
        {
            get { return this._sFirst; }
            set { this._sFirst = value; }
        }

        /// <summary>
        /// first 활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("first 활성화 이미지( 맨 처음으로 이동 )"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string FirstActivateImageUrl
        {
            get { return this._sFirstActivateImageUrl; }
            set { this._sFirstActivateImageUrl = value; }
        }

        /// <summary>
        /// first 비활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("first 비활성화 이미지"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string FirstDeActivateImageUrl
        {
            get { return this._sFirstDeActivateImageUrl; }
            set { this._sFirstDeActivateImageUrl = value; }
        }

        /// <summary>
        /// Insert시에 라스트 페이지를 가지고 오는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("Insert시에 라스트 페이지를 가지고 오는 속성"),
        Browsable(true)
        ]
        public int InsertLastPageIndex
        {
            // Page on which a row appended after TotalCount would fall: 100 rows at size 10 gives
            // 11, and 95 rows gives 10.
            get { return (((this._nTotalCount / this._npageSize) + 1)); }
        }

        /// <summary>
        /// Last 페이지로 이동하는 속성
        /// </summary>
        [
        Category("Paging 텍스트"),
        Browsable(true)
        ]
        public string Last
        {
            get { return this._sLast; }
            set { this._sLast = value; }
        }

        /// <summary>
        /// Last 활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("Last 활성화 이미지( 맨 마지막으로 이동 )"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string LastActivateImageUrl
        {
            get { return this._sLastActivateImageUrl; }
            set { this._sLastActivateImageUrl = value; }
        }

        /// <summary>
        /// Last 비활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("Last 비활성화 이미지"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string LastDeActivateImageUrl
        {
            get { return this._sLastDeActivateImageUrl; }
            set { this._sLastDeActivateImageUrl = value; }
        }

        /// <summary>
        /// 다음 페이지 활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("다음 리스트 활성화 이미지"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string NextActivateImageUrl
        {
            get { return this._sNextActivateImageUrl; }
            set { this._sNextActivateImageUrl = value; }
        }

        /// <summary>
        /// 다음 페이지 비활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("다음 리스트 비활성화 이미지"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string NextDeActivateImageUrl
        {
            get { return this._sNextDeActivateImageUrl; }
            set { this._sNextDeActivateImageUrl = value; }
        }

        /// <summary>
        /// 다음페이지로 이동하는 속성
        /// </summary>
        [
        Category("Paging 텍스트"),
        Browsable(true)
        ]
        public string NextPage
        {
            get { return this._sNextPage; }
            set { this._sNextPage = value; }
        }

        /// <summary>
        /// 페이징 사이즈를 조절하는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("페이징 사이즈를 조절하는 속성"),
        Browsable(true)
        ]
        public int PageSize
        {
            // Rows per page; Render divides by it and CurrentPageDataIndex multiplies by it.
            get { return this._npageSize; }
            set { this._npageSize = value; }
        }

        /// <summary>
        /// Paging 하는 크기를 조절하는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("페이징 사이즈를 조절하는 속성"),
        Browsable(true)
        ]
        public int PageWidth
        {
            // Number of page links per block; Render also divides by it, so it must be nonzero.
            get { return this._npageWidth; }
            set { this._npageWidth = value; }
        }

        /// <summary>
        /// 페이지의 위치, 총 데이타 건수를 보여 줄지 여부를 설정하는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("페이지의 위치, 총 데이타 건수를 보여 줄지 여부를 설정하는 속성"),
        DefaultValue(false),
        Bindable(true)
        ]
        public bool PageVisible
        {
            get { return this._bPageVisible; }
            set { this._bPageVisible = value; }
        }

        /// <summary>
        /// 처음페이지, 이전페이지, 다음페이지, 마지막페이지를 텍스트 또는 이미지로 설정하는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("처음페이지, 이전페이지, 다음페이지, 마지막페이지를 텍스트 또는 이미지로 설정하는 속성"),
        DefaultValue(0),
        Bindable(true)
        ]
        public PagingFormat PagingType
        {
            get
            {
                // Any stored value other than 0 reads back as Image.
                if (_nPagingFormatValue == 0)
                {
                    return PagingFormat.Text;
                }
                else
                    return PagingFormat.Image;
            }
            set
            {
                // Any value other than Text, including an undefined enum value, is stored as 1.
                if (value == PagingFormat.Text)
                {
                    this._nPagingFormatValue = 0;
                }
                else
                {
                    this._nPagingFormatValue = 1;
                }
            }
        }

        /// <summary>
        /// 이전 페이지 활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("이전 리스트 활성화 이미지"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string PrevActivateImageUrl
        {
            get { return this._sPrevActivateImageUrl; }
            set { this._sPrevActivateImageUrl = value; }
        }

        /// <summary>
        /// 이전 페이지 비활성화 이미지를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 이미지"),
        Bindable(true),
        Description("이전 리스트 비활성화 이미지"),
        DefaultValue(""),
        Editor("System.Web.UI.Design.ImageUrlEditor, System.Design", typeof(UITypeEditor))
        ]
        public string PrevDeActivateImageUrl
        {
            get { return this._sPrevDeActivateImageUrl; }
            set { this._sPrevDeActivateImageUrl = value; }
        }

        /// <summary>
        /// 이전페이지로 이동하는 속성
        /// </summary>
        [
        Category("Paging 텍스트"),
        Browsable(true)
        ]
        public string PrevPage
        {
            get { return this._sPrevPage; }
            set { this._sPrevPage = value; }
        }

        /// <summary>
        /// 총 데이타 건수의 Caption을 설정하는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("총 데이타 건수의 Caption을 설정하는 속성"),
        Browsable(true)
        ]
        public string TotalCaption
        {
            get { return this._sTotalCaption; }
            set { this._sTotalCaption = value; }
        }

        /// <summary>
        /// 총 데이타 건수를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("총 데이타 건수를 설정하거나 얻어 오는 속성"),
        Browsable(true)
        ]
        public int TotalCount
        {
            get { return this._nTotalCount; }
            set { this._nTotalCount = value; }
        }

        /// <summary>
        /// 총 페이지 수를 설정하거나 얻어 오는 속성
        /// </summary>
        [
        Category("Paging 기본 설정"),
        Description("Total Page를 얻어오는 속성"),
        Browsable(true)
        ]
        public int TotalPage
        {
            // Has no setter; the value comes from Render, so it is current only after the control
            // has rendered.
            get { return this._ntotalPage; }
        }
        /// <summary>
        /// 페이지 가운데 정렬
        /// </summary>
        [
        Category("Control Align"),
        Description("Control Align"),
        Browsable(true)
        ]
        public string CntrAlign
        {
            get { return this._CtrlAlign; }
            set { this._CtrlAlign = value; }
        }
        #endregion Property
        #region IPostBackEventHandler 멤버

        public void RaisePostBackEvent(string eventArgument)
        {
            // The argument is the page number that Render wrote into the postback link;
            // Convert.ToInt32 throws FormatException on a non-numeric value.
            this.CurrentPage = Convert.ToInt32(eventArgument);
            // The event is raised only when a handler is attached, but the new page is stored in
            // CurrentPage either way.
            if (this.PageIndexChanged != null)
            {
                PageIndexEventArgs e = new PageIndexEventArgs(CurrentPage);
                PageIndexChanged(this, e);
            }

        }

        #endregion IPostBackEventHandler 멤버

    }
}
