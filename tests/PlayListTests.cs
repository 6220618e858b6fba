/*
 * These tests check how a PlayList orders and finds its tracks. The test expects Tracks, keyed by
 * the entries themselves, to keep them sorted by Index. GetNextEntry walks that order and wraps at
 * the end. NamedTracks and the name indexer follow adds and removes.
 */
using System.Linq;
using Xunit;

namespace PelvoTia.Tests
{
    public class PlayListTests
    {
        private static PlayList.PlayListEntry Add(PlayList list, string index, string name)
        {
            // As HALWindow.LoadPlayLists adds each track: the entry is its own key.
            var entry = new PlayList.PlayListEntry { Index = index, Name = name, Source = name + ".wav" };
            list.Tracks.Add(entry, entry);
            return entry;
        }

        [Fact]
        public void TracksPlayInIndexOrderAndWrapToTheFirst()
        {
            var list = new PlayList { Name = "Sounds" };
            var ten = Add(list, "10", "Tada");
            var one = Add(list, "1", "Chimes");
            var two = Add(list, "2", "Ding");

            // "10" sorts after "2", so numeric indexes compare as numbers; as text "10" would come
            // first.
            Assert.Equal(new[] { one, two, ten }, list.Tracks.Keys.ToArray());
            Assert.Same(two, list.GetNextEntry(one));
            Assert.Same(ten, list.GetNextEntry(two));
            // The last track, index 10, is followed by the first, index 1.
            Assert.Same(one, list.GetNextEntry(ten));
            Assert.Same(two, list["Ding"]);

            // Names follow the tracks, and a name held twice finds one of its tracks.
            list.Tracks.Remove(two);
            var dong = Add(list, "3", "Dong");
            Assert.False(list.NamedTracks.ContainsKey("Ding"));
            Assert.Same(dong, list["Dong"]);
            var again = Add(list, "4", "Dong");
            // With two tracks named "Dong", the indexer returns the one added last.
            Assert.Same(again, list["Dong"]);
        }

        [Fact]
        public void TextIndexesCompareAsTextAndEqualIndexesByName()
        {
            var list = new PlayList();
            var b = Add(list, "b", "First");
            var a2 = Add(list, "a", "Second");
            var a1 = Add(list, "a", "Other");
            var nine = Add(list, "9", "Nine");

            // "9" against "a" is text, and "9" sorts before letters.
            Assert.Equal(new[] { nine, a1, a2, b }, list.Tracks.Keys.ToArray());
        }
    }
}
