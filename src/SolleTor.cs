/*
 * Declares the program's shared vocabulary: enums for drawing tools, toolbar commands, canvas
 * modes and cloud upload purposes, a per-monitor bounds-and-scale record, a table of glyph
 * strings, and two interfaces through which other code reaches the application host and its
 * settings. None of it holds state or runs logic; it fixes only the names, numeric values and call
 * signatures that implementations share.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace SolleTor
{
    /// <summary>
    /// None is 0, so a default-initialized Tool means no tool is chosen; Pen through Blur take 1 to
    /// 7.
    /// </summary>
    internal enum Tool
    {
        None,
        Pen,
        Line,
        Arrow,
        Rect,
        Marker,
        Text,
        Blur
    }
    internal enum Cmd
    {
        /// <summary>
        /// Sep is pinned to 0, so Pen through Blur get 1 to 7, the same values as the matching Tool
        /// members; a cast between the enums maps a drawing command to its tool, e.g.
        /// (Tool)Cmd.Rect is Tool.Rect, value 4.
        /// </summary>
        Sep = 0,
        Pen,
        Line,
        Arrow,
        Rect,
        Marker,
        Text,
        Blur,
        Color,
        Undo,
        Upload,
        Share,
        Search,
        Print,
        Copy,
        Save,
        Close
    }
    /// <summary>
    /// As a struct it is copied on assignment, so changing a copy's Bounds or Scale leaves the
    /// original untouched.
    /// </summary>
    internal struct MonitorInfo
    {
        public Rectangle Bounds;
        public float Scale;
    }
    /// <summary>
    /// Each constant is a one-character private-use code point; some names share a value and render
    /// the same character.
    /// </summary>
    internal static class Glyphs
    {
        public const string Back = "\uE72B";
        public const string Forward = "\uE72A";
        public const string RotateLeft = "\uE7AD";
        public const string RotateRight = "\uE7AD";
        public const string Star = "\uE734";
        public const string StarFill = "\uE735";
        public const string Fullscreen = "\uE740";
        public const string Save = "\uE74E";
        public const string Export = "\uEDE1";
        public const string Cloud = "\uE753";
        public const string More = "\uE712";
        public const string Play = "\uE768";
        public const string Pause = "\uE769";
        public const string Close = "\uE711";
        public const string Search = "\uE721";
        public const string Import = "\uE8B5";
        public const string Camera = "\uE722";
        public const string Collage = "\uF0E2";
        public const string Copy = "\uE8C8";
        public const string Folder = "\uE8B7";
        public const string Delete = "\uE74D";
        public const string Print = "\uE749";
        public const string Album = "\uE8F1";
        public const string Undo = "\uE7A7";
        public const string Redo = "\uE7A6";
        public const string Crop = "\uE7A8";
        public const string Edit = "\uE70F";
        public const string Info = "\uE946";
        public const string Settings = "\uE713";
        public const string Duplicate = "\uE8C8";
        public const string Picture = "\uEB9F";
        public const string Video = "\uE714";
        public const string Map = "\uE707";
        public const string Share = "\uE72D";
        public const string Add = "\uE710";
        public const string Check = "\uE73E";
        public const string Wallpaper = "\uE7F4";
        public const string Next = "\uE893";
        public const string Prev = "\uE892";
        public const string Zoom = "\uE71E";
        public const string Screenshot = "\uE722";
    }
    internal enum CanvasTool
    {
        /// <summary>
        /// None is 0, the value of an unset CanvasTool.
        /// </summary>
        None,
        Crop,
        Straighten,
        RedEye,
        Pick,
        Focal
    }
    internal interface IAppHost
    {
        Settings Settings { get; }
        bool Exiting { get; }
        void ShowSettings(string tab);
        void SaveSettings();
        bool EnsureCloud(IWin32Window owner);
        /// <summary>
        /// cloudFolder may be omitted and then arrives as null.
        /// </summary>
        void Upload(byte[] data, string name, CloudPurpose purpose, string target, string cloudFolder = null);
        void UploadAlbum(List<Photo> photos, string album, int maxSide);
        /// <summary>
        /// Omitting ms and error gives a 5000 ms non-error notification.
        /// </summary>
        void Notify(string title, string text, int ms = 5000, bool error = false);
        void StartCapture(int delayMs);
    }
    internal enum CloudPurpose
    {
        Link,
        Share,
        Search
    }
    internal interface ISettingsHost
    {
        Settings Settings { get; }
        string HotkeyWarning { get; }
        void SuspendHotkeys();
        void ResumeHotkeys();
        void ApplySettings(Settings edited);
    }
}
