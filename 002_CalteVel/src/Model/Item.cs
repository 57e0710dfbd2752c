using GalaSoft.MvvmLight;

namespace CalteVel.Model
{
    public enum FileStatus
    {
        NewFile,
        NeedsUpdate,
        Current
    }

    /// <summary>
    /// One catalogue entry as the site sends it; the lower-case names are the JSON names.
    /// </summary>
    public class Item : ObservableObject
    {
        private string cadblockthumbnail;

        public string classification { get; set; }
        public string displayname { get; set; }
        public string filename { get; set; }
        public string fullfilename { get; set; }
        public string filenametrim { get; set; }
        public string filelocation { get; set; }
        public string thumbnail { get; set; }
        public string cadblockimage { get; set; }
        public string cadblockid { get; set; }
        public int familyversion { get; set; }
        public bool isinshortlist { get; set; }
        public FileStatus status { get; set; }

        /// <summary>
        /// Set on the UI thread once the CAD-block image is downloaded, so a view showing it updates.
        /// </summary>
        public string cadBlockThumbnail
        {
            get { return cadblockthumbnail; }
            set { Set(ref cadblockthumbnail, value); }
        }
    }
}
