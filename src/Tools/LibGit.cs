/*
 * Runs git operations on an already opened LibGit2Sharp repository, all against the remote named
 * origin: fetching its refspecs with every tag, rewriting its URL, and pushing either the current
 * branch or a newly applied tag.
 */
using System.Linq;
using LibGit2Sharp;

namespace core.nuke.Tools
{
    /// <summary>
    /// Fetches from and pushes to the remote "origin".
    /// </summary>
    public static class LibGit
    {
        private const string Origin = "origin";

        public static void FetchRepo(Repository repo)
        {
            Remote remote = repo.Network.Remotes[Origin];
            // Fetches with the remote's own configured refspecs, and TagFetchMode.All brings every
            // tag along.
            Commands.Fetch(repo, remote.Name, remote.FetchRefSpecs.Select(x => x.Specification),
                new FetchOptions { TagFetchMode = TagFetchMode.All }, null);
        }

        public static void UpdateRemoteUrl(Repository repo, string url)
        {
            repo.Network.Remotes.Update(Origin, remote => remote.Url = url);
        }

        public static void Push(Repository repo)
        {
            repo.Network.Push(repo.Network.Remotes[Origin], repo.Head.CanonicalName);
        }

        public static void CreateTagAndPush(Repository repo, string name)
        {
            // ApplyTag tags the current HEAD, and only the tag's ref is pushed, not the branch.
            Tag tag = repo.ApplyTag(name);
            repo.Network.Push(repo.Network.Remotes[Origin], tag.CanonicalName);
        }
    }
}
