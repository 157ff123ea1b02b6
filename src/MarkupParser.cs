using System;
using System.Collections.Generic;
using System.Web;
using System.Text.RegularExpressions;

public sealed class MarkupParser
{
    /// <summary>
    /// One pattern tokenizes tags, wrapped text, references and plain text; the group names read
    /// below must exist in it.
    /// </summary>
    private static readonly Regex TagPattern = new Regex(StringTable.Get(-302986917), RegexOptions.Singleline);
    private Match match;
    private int position;
    private string text;

    public MarkupParser(string text)
    {
        this.text = text;
        this.match = TagPattern.Match(text);
    }

    /// <summary>
    /// Removes every tag match and then decodes entities, so decoded text such as an encoded angle
    /// bracket is never re-treated as a tag.
    /// </summary>
    public static string StripTags(string text)
    {
        return HttpUtility.HtmlDecode(TagPattern.Replace(text, string.Empty));
    }

    /// <summary>
    /// Returns one element per call and null when input is exhausted; text lying between matches is
    /// returned on its own as a raw text node before the match itself.
    /// </summary>
    public MarkupElement ReadNext()
    {
        if (this.match != null && this.match.Success)
        {
            MarkupElement element = null;
            if (this.match.Index == this.position)
            {
                if (this.match.Groups[StringTable.Get(-302986742)].Success)
                {
                    string tagName = this.match.Groups[StringTable.Get(-302986742)].Value;
                    Dictionary<string, List<string>> attributes = new Dictionary<string, List<string>>();
                    // Names and values arrive in separate capture groups; keying them by capture
                    // index puts them back into source order so each value can be paired with the
                    // name before it.
                    SortedList<int, Segment> segments = new SortedList<int, Segment>();
                    foreach (Capture capture in this.match.Groups[StringTable.Get(-302986632)].Captures)
                    {
                        segments.Add(capture.Index, new Segment(capture.Value, SegmentKind.Name));
                    }
                    foreach (Capture capture in this.match.Groups[StringTable.Get(-302986668)].Captures)
                    {
                        segments.Add(capture.Index, new Segment(HttpUtility.HtmlDecode(capture.Value), SegmentKind.Value));
                    }
                    KeyValuePair<int, Segment> pending = default(KeyValuePair<int, Segment>);
                    bool hasPending = false;
                    foreach (KeyValuePair<int, Segment> segment in segments)
                    {
                        if (hasPending)
                        {
                            // Two names in a row mean the first attribute had no value, so it is
                            // recorded with null.
                            if (segment.Value.GetKind() == SegmentKind.Name)
                            {
                                AddAttribute(attributes, pending.Value.GetText(), null);
                                pending = segment;
                            }
                            else
                            {
                                AddAttribute(attributes, pending.Value.GetText(), segment.Value.GetText());
                                hasPending = false;
                            }
                        }
                        else
                        {
                            if (segment.Value.GetKind() == SegmentKind.Value)
                            {
                                // A value with no preceding name cannot be attributed and is
                                // treated as malformed input.
                                throw new InvalidDataException();
                            }
                            pending = segment;
                            hasPending = true;
                        }
                    }
                    if (hasPending)
                    {
                        AddAttribute(attributes, pending.Value.GetText(), null);
                    }
                    bool isEndTag = this.match.Groups[StringTable.Get(-302986687)].Success;
                    bool isSelfClosing = this.match.Groups[StringTable.Get(-302986318)].Success;
                    element = new HtmlTag(tagName, attributes, isEndTag, isSelfClosing);
                }
                else if (this.match.Groups[StringTable.Get(-302986333)].Success)
                {
                    element = new WrappedText(this.match.Groups[StringTable.Get(-302986333)].Value);
                }
                else if (this.match.Groups[StringTable.Get(-302986351)].Success)
                {
                    element = new ReferenceNode(this.match.Groups[StringTable.Get(-302986351)].Value);
                }
                else
                {
                    element = new RawTextNode(this.match.Value);
                }
                this.position += this.match.Length;
                this.match = this.match.NextMatch();
            }
            else
            {
                // The gap before the next match becomes raw text and the position stops at the
                // match, so the next call reads the match itself.
                element = new RawTextNode(this.text.Substring(this.position, this.match.Index - this.position));
                this.position = this.match.Index;
            }
            return element;
        }
        // Once no match remains, later calls keep returning null; text after the final match is
        // never returned.
        this.match = null;
        return null;
    }

    /// <summary>
    /// Repeated attribute names keep all their values in order rather than overwriting.
    /// </summary>
    private static void AddAttribute(Dictionary<string, List<string>> attributes, string name, string value)
    {
        List<string> values;
        if (!attributes.TryGetValue(name, out values))
        {
            values = new List<string>();
            attributes.Add(name, values);
        }
        values.Add(value);
    }
}
