/*
 * Holds named lists of music track file names read from XML, and picks the next track at random
 * without repeating the previous pick. ReadData builds one set per node and adds it to the shared
 * static Sets list. PickNext updates the per-set lastPlayed, so each set remembers only its own
 * previous track.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Sound
{
    class MusicSet
    {
        private readonly List<string> TrackNames = new List<string>();

        public string Name;
        private string lastPlayed;
        public static List<MusicSet> Sets = new List<MusicSet>();

        private MusicSet(IXMLNode xr)
        {
            Name = xr.GetAttributeValue("Name");

            foreach (var child in xr.Children)
            {
                if (child.value == "Track")
                {
                    var file = child.GetAttributeValue("File");
                    TrackNames.Add(file);
                }
                else
                {
                    // Any child that is not a Track is reported through UnexpectedElement with
                    // this set's name, and then skipped.
                    child.UnexpectedElement("Music Set " + Name);
                }
            }
        }


        public static void ReadData(IXMLNode xr)
        {
            var newSet = new MusicSet(xr);
            Sets.Add(newSet);
        }



        public string PickNext()
        {
            // An empty set returns null, so callers must handle having no track.
            if (TrackNames.Count == 0)
            {
                return null;
            }
            // This covers one track, or every entry being the same file as the last one, where no
            // other choice exists.
            if (TrackNames.Count == 1 || TrackNames.TrueForAll(t => t == lastPlayed))
            {
                lastPlayed = TrackNames[0];
                return lastPlayed;
            }

            string track;
            // At least one entry differs from lastPlayed here, so this loop
            // ends.
            do
            {
                // Example: with tracks [A, B] and lastPlayed A, drawing A repeats until B comes
                // up.
                var ix = GameController.LocalRandom.Range(TrackNames.Count);
                track = TrackNames[ix];

            } while (track == lastPlayed);

            lastPlayed = track;

            return track;
        }
    }
}
