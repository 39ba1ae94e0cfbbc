/*
 * Carries a page index to handlers of a paging event; the constructor sets it, and NewPageIndex
 * lets a handler read or replace it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace BlogWiki.Poc.WebControls
{
   public class PageIndexEventArgs: EventArgs
   {
      private int _newPageIndex;

      public PageIndexEventArgs(int pageIndex)
      {
         _newPageIndex = pageIndex;
      }

      public int NewPageIndex
      {
         get { return _newPageIndex; }
         set { _newPageIndex = value; }
      }
   }
}
