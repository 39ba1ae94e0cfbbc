/*
 * Carries to PageIndexChanged handlers the page number that CustPageCntrl took from a postback.
 */
namespace BlogWiki.Poc.WebParts
{
	using System;
	
	public class PageIndexEventArgs : EventArgs
	{
        Int32 _newPageIndex;
        public PageIndexEventArgs(Int32 pageIndex)
        {
            _newPageIndex = pageIndex;
        }
    
        public Int32 NewPageIndex
        {
            get { return _newPageIndex; }
            set { _newPageIndex = value; }
        }

	}
}
