// Stand-in for the outside documentation library (Privobex.Documentation): descriptions made of text and highlighted parts, rendered as text or HTML.
using System.Linq;
using System.Net;

namespace Privobex.Documentation
{
    /// <summary>
    /// A description built from parts: strings, <see cref="Hilite"/> parts and any other object (shown by its ToString()).
    /// </summary>
    public class RichDescription
    {
        public RichDescription(params object[] parts)
        {
            this.Parts = parts?.Where(p => p != null).ToArray() ?? new object[0];
        }

        public object[] Parts { get; }

        /// <summary>The parts HTML-encoded; each <see cref="Hilite"/> part in a &lt;span class="hilite"&gt;.</summary>
        public string ToHtml() => string.Concat(this.Parts.Select(p => p is Hilite h ? "<span class=\"hilite\">" + WebUtility.HtmlEncode(h.Text) + "</span>" : WebUtility.HtmlEncode(p.ToString())));

        public override string ToString() => string.Concat(this.Parts.Select(p => p.ToString()));
    }

    /// <summary>
    /// A highlighted part of a <see cref="RichDescription"/>.
    /// </summary>
    public sealed class Hilite
    {
        public Hilite(object value)
        {
            this.Text = value?.ToString() ?? string.Empty;
        }

        public string Text { get; }

        public override string ToString() => this.Text;
    }

    public class ExtendedRichDescription
    {
        public ExtendedRichDescription(RichDescription shortDescription, RichDescription longDescription = null)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
        }

        public RichDescription ShortDescription { get; }
        public RichDescription LongDescription { get; }

        public override string ToString() => this.LongDescription == null ? this.ShortDescription?.ToString() : this.ShortDescription + " " + this.LongDescription;
    }
}
