namespace BlogWiki.Poc.WebParts
{
    /// <summary>
    /// One picture of the photo gallery as MySitePhoto lists it.
    /// </summary>
    public class ImagesItem
    {
        private string _Title;
        private string _ItemUrl;
        private string _ImageURL;
        private string _Fname;

        /// <summary>
        /// The created date and author are passed by the gallery but not shown by it.
        /// </summary>
        public ImagesItem(string title, string itemUrl, string imageURL, string created, string author, string fname)
        {
            _Title = title;
            _ItemUrl = itemUrl;
            _ImageURL = imageURL;
            _Fname = fname;
        }

        public string Title
        {
            get { return _Title; }
        }

        public string ItemUrl
        {
            get { return _ItemUrl; }
        }

        public string ImageURL
        {
            get { return _ImageURL; }
        }

        public string Fname
        {
            get { return _Fname; }
        }
    }
}
