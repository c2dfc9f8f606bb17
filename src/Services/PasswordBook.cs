using System;
using System.Collections.Generic;
using System.Linq;

namespace Zipport.Services
{
    /// <summary>A password that's already worked somewhere this session, so
    /// re-entering it per nested archive/volume never happens: the first
    /// encrypted unit asks, every later one — and every other archive of the
    /// same batch — reuses it.</summary>
    public static class PasswordBook
    {
        private static readonly Dictionary<string, string> ByPath =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> RecentList = new();
        private static readonly object Gate = new();

        public static string? For(string path)
        {
            lock (Gate) return ByPath.TryGetValue(path, out var p) ? p : null;
        }

        public static void Set(string path, string password)
        {
            // Null or empty passwords are never stored and leave any earlier entry untouched.
            if (string.IsNullOrEmpty(password)) return;
            lock (Gate)
            {
                ByPath[path] = password;
                // Removing before inserting moves a reused password to the front, so the list
                // stays distinct and newest-first.
                RecentList.Remove(password);
                RecentList.Insert(0, password);
                // Keeps at most ten, dropping the oldest.
                if (RecentList.Count > 10) RecentList.RemoveAt(RecentList.Count - 1);
            }
        }

        public static IReadOnlyList<string> Candidates
        {
            get
            {
                // Returns a copy so callers can enumerate while Set runs.
                lock (Gate) return RecentList.ToList();
            }
        }
    }
}
