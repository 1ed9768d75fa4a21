/*
 * Checks that a mod's GitHub repository URL and its achievement keys are usable as identifiers.
 * TryNormalize reduces a URL to a lower-cased "github.com/owner/repo" id, and IsKey applies the
 * same character rule that owner and repo names must pass.
 */
using System;

namespace CustomAchievements
{
    /// <summary>GitHub-repository identity used as the mod's stable key.</summary>
    internal static class GitHubId
    {
        /// <summary>
        /// Accepts GitHub repository URLs (https/http, optional www/.git/trailing slash) and
        /// normalizes to "github.com/&lt;owner&gt;/&lt;repo&gt;", lower-cased.
        /// </summary>
        internal static bool TryNormalize(string url, out string id)
        {
            id = null;
            if (string.IsNullOrWhiteSpace(url)) return false;
            string u = url.Trim();
            int q = u.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) u = u.Substring(0, q);
            int scheme = u.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) u = u.Substring(scheme + 3);
            if (u.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) u = u.Substring(4);
            // RemoveEmptyEntries drops trailing and doubled slashes. Any segments after the repo,
            // such as "/tree/main", are ignored.
            string[] parts = u.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !parts[0].Equals("github.com", StringComparison.OrdinalIgnoreCase)) return false;
            string owner = parts[1], repo = parts[2];
            // The ".git" suffix is removed before the name check, so "repo.git" and "repo" give
            // the same id.
            if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) repo = repo.Substring(0, repo.Length - 4);
            if (!IsName(owner) || !IsName(repo)) return false;
            id = ("github.com/" + owner + "/" + repo).ToLowerInvariant();
            return true;
        }

        internal static bool IsKey(string key) => IsName(key);

        private static bool IsName(string s)
        {
            // A name must be 1 to 100 characters long and use only ASCII letters, digits, '-', '_'
            // or '.'. Any other letter is rejected.
            if (string.IsNullOrEmpty(s) || s.Length > 100) return false;
            foreach (char c in s)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.';
                if (!ok) return false;
            }
            return true;
        }
    }
}
