using System.Collections.Generic;

namespace FenriLix
{
    // The shapes of the server's JSON documents. Json.Parse fills them from camelCase names.

    // client/launcher.json on the update server.
    internal class LauncherFeed
    {
        public string Subtitle { get; set; }
        public List<NewsItem> News { get; set; }
        public List<string> Info { get; set; }
        public List<LinkItem> Links { get; set; }
    }

    internal class NewsItem
    {
        public string Date { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }

    internal class LinkItem
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    // api/public/launcher on the web site.
    internal class SiteFeed
    {
        public List<NewsItem> News { get; set; }
        public string Subtitle { get; set; }
        public List<string> HiddenEvents { get; set; }
    }

    // One entry of api/public/events. CountdownSeconds is counted from the moment of the fetch.
    internal class EventItem
    {
        public string Name { get; set; }
        public int CountdownSeconds { get; set; }
        public int? DurationMinutes { get; set; }
        public string NextRunLocal { get; set; }
    }

    // client/manifest.json on the update server.
    internal class Manifest
    {
        public string Version { get; set; }
        public ManifestLauncher Launcher { get; set; }
        public List<ManifestFile> Files { get; set; }
    }

    internal class ManifestLauncher
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
    }

    internal class ManifestFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        // A Keep file (such as config.ini) is downloaded only when missing.
        public bool Keep { get; set; }
    }
}
