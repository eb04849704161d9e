/*
 * Nested types of the main form: EPage numbers the editor pages from Unknown = 0,
 * ESegmentOrderType tells virtual from real segment order, and the delegate takes an item index.
 */
namespace MacEdit
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        public enum EPage
        {
            Unknown = 0,
            General = 1,
            Parameters = 2,
            Expressions = 3,
            Objects = 4,
            Segments = 5,
            SegOrder = 6,
        }

        public enum ESegmentOrderType
        {
            Virtual = 0,
            Real = 1,
        }

        private delegate void PlayBurnSegmentCallback(int iItem);
    }
}
