/*
 * Turns one help asset into a two-level menu. Activate passes an asset path and a status-bar flag.
 * OnCreate then reads the asset, lets HtmlDocument split it on its section, subsection and header
 * tags, and lists the section headers. Tapping a section that has subsections opens
 * SubsectionActivity with parallel lists of headers and prebuilt pages. Tapping a plain section
 * opens ContentActivity with a single page. Each page is cut from the original text: the markup
 * before the first section, the entry's header, its body, then the markup after the last section.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using WelvoTor.CrewNerd;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;

namespace HtmlHelp
{
    [Activity(Label = "Help", Exported = false)]
    public class HtmlHelpActivity : AppCompatActivity
    {
        /// <summary>
        /// Read back in OnCreate as the path of the asset to open.
        /// </summary>
        public const string HtmlPathKey = "HtmlPath";

        /// <summary>
        /// ContentActivity and SubsectionActivity read this extra under the same literal string, so
        /// changing it here alone would drop the flag further down.
        /// </summary>
        public const string HideStatusKey = "HideStatus";

        string htmlContent;
        HtmlDocument doc;
        bool hideStatus;

        /// <summary>
        /// helpAssetPath is relative to the app's assets, since OnCreate opens it with Assets.Open.
        /// </summary>
        public static void Activate(AppCompatActivity parentActivity, string helpAssetPath, bool hideStatus = false)
        {
            var intent = new Intent(parentActivity, typeof(HtmlHelpActivity));
            intent.PutExtra(HtmlPathKey, helpAssetPath);
            intent.PutExtra(HideStatusKey, hideStatus);
            parentActivity.StartActivity(intent);
        }

        public override bool OnSupportNavigateUp()
        {
            Finish();
            return true;
        }

        public override bool OnNavigateUp()
        {
            Finish();
            return true;
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            var path = Intent.Extras.GetString(HtmlPathKey);

            hideStatus = Intent.Extras.GetBoolean(HideStatusKey, false);

            // hide app status bar
            if (hideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            SupportActionBar.NavigationMode = AndroidX.AppCompat.App.ActionBar.NavigationModeStandard;
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            // The whole asset is kept in memory because HtmlDocument stores only offsets into this
            // string and cuts pages from it on demand.
            using (var stream = new StreamReader(Assets.Open(path)))
                htmlContent = stream.ReadToEnd();
            doc = HtmlDocument.FromHtmlString(htmlContent);
            var view = LayoutInflater.Inflate(Resource.Layout.list, null, false);
            view.ImportantForAccessibility = ImportantForAccessibility.Yes;
            view.SetAccessibilityDelegate(new View.AccessibilityDelegate());
            var listView = view.FindViewById<ListView>(Resource.Id.list);
            listView.SetFooterDividersEnabled(false);
            listView.ItemClick += ListItemClick;
            // List positions match indexes into doc.Sections, and ListItemClick relies on that
            // when it looks up the tapped section.
            var listItems = doc.Sections.Select(m => m.Header);
            listView.Adapter = new SectionListAdapter(listItems);
            SetContentView(view);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private void ListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Console.WriteLine("Selected item {0}", e.Position);
            var section = doc.Sections[e.Position];

            if(section.HasSubsections)
            {
                var intent = new Intent(this, typeof(SubsectionActivity));
                var sectionList = section.Subsections.Select(s => s.Header).ToList();
                // Pages are built up front and sent as a list parallel to sectionList, so
                // SubsectionActivity needs no access to the document.
                var contentList = section.Subsections.Select(s => doc.GetSectionHtml(s)).ToList();
                intent.PutStringArrayListExtra("Sections", sectionList);
                intent.PutExtra("Title", section.Header);
                intent.PutStringArrayListExtra("Contents", contentList);
                intent.PutExtra(HideStatusKey, hideStatus);
                StartActivity(intent);
                return;
            }

            // Only sections without subsections reach this point, and only for those does
            // ParseSection set the BodyRange that GetSectionHtml reads.
            var contentIntent = new Intent(this, typeof(ContentActivity));
            contentIntent.PutExtra(HideStatusKey, hideStatus);
            contentIntent.PutExtra("Title", section.Header);
            contentIntent.PutExtra("Content", doc.GetSectionHtml(section));
            StartActivity(contentIntent);
        }

        /// <summary>
        /// Parses help HTML by plain string search rather than by building a DOM. Every range is
        /// stored as a Point whose X is the start offset and Y the exclusive end offset into html.
        /// </summary>
        internal class HtmlDocument
        {
            const string SectionStart = "<section>";

            const string SectionEnd = "</section>";

            const string SubsectionStart = "<subsection>";

            const string SubsectionEnd = "</subsection>";

            const string HeaderStart = "<header>";

            const string HeaderEnd = "</header>";

            readonly string html;

            HtmlDocument(string html)
            {
                this.html = html;
                Sections = new List<Section>();
            }

            public List<Section> Sections { get; set; }

            /// <summary>
            /// Covers everything before the first section opening tag. It is prepended to every
            /// page.
            /// </summary>
            public Point HtmlPrefix { get; set; }

            /// <summary>
            /// Covers everything after the closing tag of the last section. It is appended to every
            /// page.
            /// </summary>
            public Point HtmlSuffix { get; set; }

            public static HtmlDocument FromHtmlString(string html)
            {
                var doc = new HtmlDocument(html) { HtmlPrefix = new Point(0, html.IndexOf(SectionStart)), HtmlSuffix = new Point(html.LastIndexOf(SectionEnd) + SectionEnd.Length, html.Length) };
                
                // Each search restarts just past the previous section opening tag. IndexOf returns
                // -1 when none remain, which ends the loop.
                for (int i = html.IndexOf(SectionStart); i < html.Length; i = html.IndexOf(SectionStart, i + SectionStart.Length))
                {
                    if (i < 0)
                        break;
                    
                    doc.Sections.Add(ParseSection(html, i));
                }

                return doc;
            }

            public string GetSectionHtml(Subsection section)
            {
                // For "<html><section><header>A</header>body</section></html>", the prefix (0,6)
                // gives "<html>", HeaderHtml is "A", BodyRange (33,37) gives "body" and the suffix
                // (47,54) gives "</html>". The result is "<html>A<br />body</html>".
                return $"{html.Substring(HtmlPrefix.X, HtmlPrefix.Y - HtmlPrefix.X)}{section.HeaderHtml}<br />{html.Substring(section.BodyRange.X, section.BodyRange.Y - section.BodyRange.X)}{html.Substring(HtmlSuffix.X, HtmlSuffix.Y - HtmlSuffix.X)}";
            }

            /// <summary>
            /// Expects the section's header to be the first header after its opening tag. Range and
            /// BodyRange both start just after that header's closing tag.
            /// </summary>
            static Section ParseSection(string html, int index)
            {
                var section = new Section();
                index += SectionStart.Length;
                var sectionEnd = html.IndexOf(SectionEnd, index);
                if (sectionEnd < 0)
                    throw new InvalidDataException("Missing section end");
                var headerStart = html.IndexOf(HeaderStart, index) + HeaderStart.Length;
                var headerEnd = html.IndexOf(HeaderEnd, index);
                section.Range = new Point(headerEnd + HeaderEnd.Length, sectionEnd);
                
                if (headerStart < 0 || headerEnd < 0)
                    throw new InvalidDataException("Malformed header");

                section.HeaderHtml = html.Substring(headerStart, headerEnd - headerStart);
                section.Header = GetContent(section.HeaderHtml);
                
                index = headerEnd + HeaderEnd.Length;
                
                // The count limits the search to this section, so a subsection in a later section
                // is not taken as this one's.
                var subsection = html.IndexOf(SubsectionStart, index, sectionEnd - index);
                
                // we have subsections
                if(subsection >= 0)
                {
                    index = subsection;
                    // Each IndexOf here searches to the end of html, so the index < sectionEnd
                    // check is what stops the loop at this section's end.
                    for (; index < sectionEnd; index = html.IndexOf(SubsectionStart, index + SubsectionStart.Length))
                    {
                        if (index < 0)
                            break;

                        section.Subsections.Add(ParseSubsection(html, index));
                    }
                }

                else
                {
                    // A section without subsections shows its own body, which runs from its header
                    // to its closing tag.
                    var bodyStart = headerEnd + HeaderEnd.Length;
                    section.BodyRange = new Point(bodyStart, sectionEnd);
                }
                
                return section;
            }

            /// <summary>
            /// Uses the same header rule as ParseSection. The body runs from just after the
            /// header's closing tag to the subsection's closing tag.
            /// </summary>
            static Subsection ParseSubsection(string html, int index)
            {
                var subsection = new Subsection();
                index += SubsectionStart.Length;
                var subsectionEnd = html.IndexOf(SubsectionEnd, index);
                if (subsectionEnd < 0)
                    throw new InvalidDataException("Missing subsection end");
                var headerStart = html.IndexOf(HeaderStart, index) + HeaderStart.Length;
                var headerEnd = html.IndexOf(HeaderEnd, index);

                if (headerStart < 0 || headerEnd < 0)
                    throw new InvalidDataException("Malformed header");

                subsection.HeaderHtml = html.Substring(headerStart, headerEnd - headerStart);
                subsection.Header = GetContent(subsection.HeaderHtml);

                index = headerEnd + HeaderEnd.Length;
                subsection.BodyRange = new Point(index, subsectionEnd);
                return subsection;
            }

            /// <summary>
            /// Strips tags from header markup to get plain list text. For example, "&lt;b&gt;Tips
            /// &amp;amp; Tricks&lt;/b&gt;" gives "Tips &amp; Tricks". No entity other than
            /// &amp;amp; is decoded.
            /// </summary>
            static string GetContent(string html)
            {
                bool intag = false;
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < html.Length; i++)
                {
                    switch (html[i])
                    {
                        case '<':
                            intag = true;
                            break;

                        case '>':
                            intag = false;
                            break;

                        default:
                            if (!intag)
                                sb.Append(html[i]);
                            // Inside this switch, continue and break both move on to the next
                            // character.
                            continue;
                    }
                }
                return sb.ToString().Replace("&amp;", "&");
            }
        }

        public class Subsection
        {
            public Subsection()
            {
            }

            public string Header
            {
                get; set;
            }
            
            public string HeaderHtml
            {
                get; set;
            }
            
            public Point BodyRange
            {
                get; set;
            }
        }

        /// <summary>
        /// Because a Section is a Subsection, GetSectionHtml accepts either. BodyRange is set only
        /// when the section has no subsections.
        /// </summary>
        public class Section : Subsection
        {
            public Section()
            {
                Subsections = new List<Subsection>();
            }

            public Point Range
            {
                get; set;
            }

            public List<Subsection> Subsections { get; set; } 

            public bool HasSubsections { get { return Subsections.Count > 0; } }
        }
    }
}
