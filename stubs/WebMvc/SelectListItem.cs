// Stand-in for the one type of ASP.NET MVC (System.Web.Mvc, not served here) that the data model
// (VelreRia) uses: an item of a drop-down list.
namespace System.Web.Mvc
{
    public class SelectListItem
    {
        public string Text { get; set; }
        public string Value { get; set; }
        public bool Selected { get; set; }
        public bool Disabled { get; set; }
    }
}
