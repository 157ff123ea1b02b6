/*
 * Holds one tag's name, its attribute multimap and its closing and self-closing flags, and turns
 * them back into markup text. AppendTo does the writing and ToString wraps it, so callers that
 * build larger output can append into their own StringBuilder.
 */
using System.Collections.Generic;
using System.Text;
using System.Web;

public sealed class HtmlTag : MarkupElement {

    private string tagName;
    private Dictionary<string, List<string>> attrToVals;
    private bool isClosedTag;
    private bool isSelfClosingTag;

    public HtmlTag(string tagName, Dictionary<string, List<string>> attrToVals, bool isClosedTag, bool isSelfClosingTag) {
        this.tagName = tagName;
        this.attrToVals = attrToVals;
        this.isClosedTag = isClosedTag;
        this.isSelfClosingTag = isSelfClosingTag;
    }

    public string GetTagName() {
        return this.tagName;
    }

    public Dictionary<string, List<string>> GetAttributes() {
        return this.attrToVals;
    }

    public bool IsClosing() {
        return this.isClosedTag;
    }

    public override string ToString() {
        StringBuilder sB = new StringBuilder();
        AppendTo(sB);
        return sB.ToString();
    }

    /// <summary>
    /// For example, the name "img" with {src: ["a.png"], alt: [null]} and the self-closing flag set
    /// writes &lt;img src="a.png" alt /&gt;. Attributes come out in the dictionary's enumeration
    /// order.
    /// </summary>
    public void AppendTo(StringBuilder sB) {
        sB.Append('<');
        // The closing and self-closing flags are checked separately, so both can appear in one
        // tag.
        if (this.isClosedTag) {
            sB.Append('/');
        }
        sB.Append(this.tagName);

        foreach (KeyValuePair<string, List<string>> attrStrVals in this.attrToVals) {
            // An attribute with several values is written once per value, each time repeating its
            // name.
            foreach (string attrStrVal in attrStrVals.Value) {
                sB.Append(' ');
                sB.Append(HttpUtility.HtmlEncode(attrStrVals.Key));
                // A null value writes the bare name, as in disabled. Names and values are
                // HTML-encoded, so a quote inside a value cannot end the attribute early.
                if (attrStrVal != null) {
                    sB.Append("=\"");
                    sB.Append(HttpUtility.HtmlEncode(attrStrVal));
                    sB.Append('"');
                }
            }
        }

        if (this.isSelfClosingTag) {
            sB.Append(" /");
        }

        sB.Append('>');
    }

}
