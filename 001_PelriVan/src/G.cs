/*
 * Holds shared app state as static members of a nested static class, so every caller reads and
 * writes the same values without passing references. The timer properties have no initializer and
 * stay null until assigned elsewhere. The two scan lists and the two background workers are
 * created once, when the type is first used, and cannot be replaced, only changed in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maui.DataGrid;
using Microsoft.Maui.Dispatching;
using SkiaSharp;

namespace PelriVan;

public static class G
{
    public static class Main
    {
        /// <summary>
        /// Backing field for SuiteSize; the default SKSize has zero width and height until a value
        /// is set.
        /// </summary>
        private static SKSize suiteSize = default;

        public static float ScanWidth { get; set; }
        public static float ScanHeight { get; set; }
        public static int MaxlenF { get; set; }
        public static int MaxlenC { get; set; }
        public static ViewType View { get; set; }
        public static float DetailHeight { get; set; }

        public static SKSize SuiteSize
        {
            get => suiteSize;
            set => suiteSize = value;
        }

        public static float SuiteLabel { get; set; }
        public static int RecoupIdx { get; set; }
        public static int RecoupCheckCounter { get; set; }
        public static IDispatcherTimer TRecoupDraw { get; set; }
        public static int MinuteCounter { get; set; }
        public static IDispatcherTimer TScansDisplayHover { get; set; }
        public static IDispatcherTimer TScanners { get; set; }
        public static IDispatcherTimer TDBSync { get; set; }
        public static Guid LastSyncID { get; set; }

        /// <summary>
        /// Starts null, so any read before assignment gets null rather than a page.
        /// </summary>
        public static MainPage MainPage { get; set; } = null;

        /// <summary>
        /// Readonly fixes only the list reference: items can still be added, removed or cleared,
        /// and all callers share these two instances.
        /// </summary>
        public static readonly List<ScanClass> viewedScans = new List<ScanClass>();
        public static readonly List<ScanClass> selectedScans = new List<ScanClass>();

        public static ScanClass PatternCS { get; set; } = null;
        public static ScanClass PatternFS { get; set; } = null;

        /// <summary>
        /// DateTime.MinValue is earlier than any other DateTime, so any real time compares as later
        /// than this start value.
        /// </summary>
        public static DateTime LastRecoupUpdate { get; set; } = DateTime.MinValue;

        public static bool SuppressRecoupOnStart { get; set; } = true;
        public static SortData PendingRecoupSort { get; set; } = null;
        public static int WarnedColor { get; set; } = 0;

        /// <summary>
        /// Only constructed here; no DoWork handler or other setting is attached in this code.
        /// </summary>
        public static readonly BackgroundWorker WorkerDBSync = new BackgroundWorker();
        public static readonly BackgroundWorker Worker22Upload = new BackgroundWorker();

        public static bool SyncInit { get; set; } = true;
        public static DateTime LastSyncUpdate { get; set; } = DateTime.MinValue;
        public static bool FirstUpdate { get; set; } = true;
        public static bool TOShow { get; set; } = false;
        public static ScanClass TOScan { get; set; } = null;
    }
}
