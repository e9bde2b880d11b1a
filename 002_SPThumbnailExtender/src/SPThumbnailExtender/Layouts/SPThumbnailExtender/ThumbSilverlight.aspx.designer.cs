namespace SPThumbnailExtender.Layouts.SPThumbnailExtender
{
    public partial class ThumbSilverlight
    {
        protected global::System.Web.UI.WebControls.Literal LtImage;
    }
}
