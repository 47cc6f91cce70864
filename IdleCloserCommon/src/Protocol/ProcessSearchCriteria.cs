/*
 * Criteria for matching processes by a substring of either the main window title or the executable
 * path, where a blank search string means match nothing. Path searches ignore case and title
 * searches are case-sensitive; both use the current culture's comparison rules. Equality and
 * hashing cover the search type and the search string, so two criteria can be compared by value or
 * used as keys.
 */
using System;
using System.Globalization;

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public enum ProcessSearchType
    {
        ByWindowTitlePart,
        ByExecutablePathPart
    }

    [Serializable]
    public class ProcessSearchCriteria : Message
    {
        /// <summary>
        /// An empty title search, which Match treats as matching nothing.
        /// </summary>
        public static readonly ProcessSearchCriteria SearchNothing =
                new ProcessSearchCriteria(ProcessSearchType.ByWindowTitlePart, "");

        public ProcessSearchCriteria(ProcessSearchType type, string searchString)
        {
            SearchType = type;
            SearchString = searchString;
        }

        public ProcessSearchType SearchType { get; private set; }
        public string SearchString { get; private set; }

        public bool IsSearchNothing
        {
            get
            {
                // Null, empty and whitespace-only strings all count as no search, yet they still
                // differ from each other under Equals.
                return string.IsNullOrWhiteSpace(SearchString);
            }
        }

        public bool IsSearchByWindowTitlePart
        {
            get
            {
                return SearchType == ProcessSearchType.ByWindowTitlePart;
            }
        }

        public bool IsSearchByExecutablePathPart
        {
            get
            {
                return SearchType == ProcessSearchType.ByExecutablePathPart;
            }
        }

        /// <summary>
        /// titleOrPath must not be null once a search string is set, because CompareInfo.IndexOf
        /// throws on a null source.
        /// </summary>
        public bool Match(string titleOrPath)
        {
            if (IsSearchNothing)
            {
                return false;
            }

            // For example, a path search for editor finds C:\Apps\EDITOR.EXE, while a title search
            // for editor misses a title that contains only Editor.
            var compareOptions = IsSearchByExecutablePathPart ?
                    CompareOptions.IgnoreCase :
                    CompareOptions.None;

            return CultureInfo.CurrentCulture.CompareInfo.IndexOf(titleOrPath, SearchString, compareOptions) >= 0;
        }

        public static ProcessSearchCriteria SearchByTitlePart(string titlePart)
        {
            return new ProcessSearchCriteria(ProcessSearchType.ByWindowTitlePart, titlePart);
        }

        public static ProcessSearchCriteria SearchByPathPart(string pathPart)
        {
            return new ProcessSearchCriteria(ProcessSearchType.ByExecutablePathPart, pathPart);
        }

        public override string ToString()
        {
            switch (SearchType)
            {
            case ProcessSearchType.ByWindowTitlePart:
                return string.Format("Search by title part '{0}'", SearchString);
            case ProcessSearchType.ByExecutablePathPart:
                return string.Format("Search by executable path part '{0}'", SearchString);
            default:
                return "";
            }
        }

        public override bool Equals(object obj)
        {
            var o = obj as ProcessSearchCriteria;
            if (o == null)
            {
                return false;
            }

            // The strings are compared ordinally, so searches that differ only in case are
            // distinct criteria.
            return SearchType == o.SearchType && SearchString == o.SearchString;
        }

        public override int GetHashCode()
        {
            return SearchType.GetHashCode()*(41 + SearchString.GetHashCode())*41;
        }
    }
}
