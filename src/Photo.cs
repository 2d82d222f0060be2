/*
 * Plain data holders for the photo album, with no behaviour beyond a few derived flags. `Photo`
 * combines fields filled when files are scanned with fields the user sets. `Album` refers to
 * photos by path, and `PhotoFolder` groups `Photo` objects.
 */
using System;
using System.Collections.Generic;

namespace SolleTor
{
    /// <summary>Снимок или видео в альбоме: данные сканирования и данные пользователя.</summary>
    internal sealed class Photo
    {
        // сканирование
        public string Path, Dir, Name;
        public long Size, MTime;
        public DateTime Taken;
        public int W, H, Orient;
        public string Camera = "";
        /// <summary>
        /// NaN marks a missing coordinate; `HasGps` needs both values present.
        /// </summary>
        public double Lat = double.NaN, Lon = double.NaN;
        public bool Video;

        // пользователь
        public bool Star;
        public string Caption = "", Tags = "", Edits = "";

        public bool HasEdits { get { return !string.IsNullOrEmpty(Edits); } }
        public bool HasGps { get { return !double.IsNaN(Lat) && !double.IsNaN(Lon); } }
        /// <summary>
        /// True if any user-set field is present: a star, a caption, tags or edits.
        /// </summary>
        public bool HasUserData
        {
            get { return Star || !string.IsNullOrEmpty(Caption) || !string.IsNullOrEmpty(Tags) || HasEdits; }
        }

        /// <summary>ключ миниатюры: путь, затем всё, от чего зависит картинка</summary>
        public string ThumbKey { get { return Path + "|" + Size + "|" + MTime + "|" + Edits; } }
    }

    internal sealed class Album
    {
        public string Id, Name;
        public long Created;
        /// <summary>
        /// Membership is stored as photo paths, not `Photo` references.
        /// </summary>
        public readonly List<string> Paths = new List<string>();
    }

    internal sealed class PhotoFolder
    {
        public string Path, Name;
        public DateTime First, Last;
        public readonly List<Photo> Items = new List<Photo>();
    }
}
