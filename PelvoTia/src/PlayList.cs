using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PelvoTia
{
	public class PlayList
	{
		#region Xml Elements

        /// <summary>
        /// Name of the Play List, for display only in the list of playlists
        /// </summary>
		public string Name { get; set; }

        /// <summary>
        /// List of words the speech engine listens for.
        /// </summary>
		public IList<string> Pronounciations { get { return _Pronounciations; } }
        private List<string> _Pronounciations = new List<string>();

		#endregion

        /// <summary>
        /// A Play List Entry
        /// </summary>
        public class PlayListEntry : IComparable<PlayListEntry>
        {
            /// <summary>
            /// Name of the Play List Entry, for the button's text
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Source URL of the Play List Entry, this URL is passed back to the app to play the file
            /// </summary>
            public string Source { get; set; }

            /// <summary>
            /// Sort index, for ordering the Entries within the Play List
            /// </summary>
            public string Index { get; set; }

            /// <summary>
            /// compare two Play List Entries, for sorting the entries within a Play List
            /// </summary>
            public int CompareTo(PlayListEntry other)
            {
                int otherindex;
                int thisindex;
                // Numeric comparison applies only when both Index values parse as integers, so
                // "10" sorts after "9"; otherwise the indexes compare as strings, where "10" sorts
                // before "9".
                if ((int.TryParse(other.Index, out otherindex)) && (int.TryParse(this.Index, out thisindex)))
                {
                    if (otherindex != thisindex)
                    {
                        return thisindex.CompareTo(otherindex);
                    }
                }
                else
                {
                    // Mixed numeric and text indexes fall to string comparison, and a null Index
                    // on this entry throws here.
                    if (other.Index != this.Index)
                        return this.Index.CompareTo(other.Index);
                }
                // Equal indexes fall through to Name, then Source, so two entries compare equal
                // only when all three fields match.
                if (this.Name != other.Name)
                    return this.Name.CompareTo(other.Name);
                else
                    return this.Source.CompareTo(other.Source);
            }
        }

        /// <summary>
        /// Play List Entries, in order, each is a dictionary entry since it is also the dictionary key
        /// </summary>
        public IDictionary<PlayListEntry, PlayListEntry> Tracks { get { return _Tracks; } }
        /// <summary>
        /// Each entry is its own key, so the dictionary stays ordered by CompareTo; adding an entry
        /// equal in Index, Name and Source throws.
        /// </summary>
        private SortedDictionary<PlayListEntry, PlayListEntry> _Tracks = new SortedDictionary<PlayListEntry, PlayListEntry>();

        /// <summary>
        /// Play List Entries, in a Dictionary by name
        /// </summary>
        public IDictionary<string, PlayListEntry> NamedTracks
        {
            get
            {
                // The name map is rebuilt whenever it holds other entries than Tracks. Of two
                // tracks with the same Name, the later one in play order is kept.
                if (_NamedTracks.Count != _Tracks.Count || !_NamedTracks.Values.All(_Tracks.ContainsKey))
                {
                    _NamedTracks.Clear();
                    foreach (PlayListEntry track in _Tracks.Keys)
                        _NamedTracks[track.Name] = track;
                }
                return _NamedTracks;
            }
        }
        private Dictionary<string, PlayListEntry> _NamedTracks = new Dictionary<string, PlayListEntry>();

        /// <summary>
        /// Single Play List Entry, by name
        /// </summary>
        public PlayListEntry this[string name]
        {
            get
            {
                // Throws KeyNotFoundException when no track has this name.
                return NamedTracks[name];
            }
        }

        /// <summary>
        /// Next track from the play list, after the current track.  If none, return first track.
        /// </summary>
        internal PlayListEntry GetNextEntry(PlayListEntry CurrentPlayListEntry)
        {
            bool found = false;
            foreach (PlayListEntry NextEntry in _Tracks.Keys)
            {
                if (found) return NextEntry;
                // Matches by reference, so an entry that is only equal by CompareTo is not found
                // and playback restarts at the first track.
                if (NextEntry == CurrentPlayListEntry) found = true;
            }
            // Reached when the current entry is last or absent, wrapping to the start; throws on
            // an empty play list.
            return _Tracks.Keys.First();
        }
    }
}
