/*
 * Opens the git repository at a path and reports whether its status is dirty, disposing the
 * repository before returning.
 */
using LibGit2Sharp;

public class RepositoryInformation
{
    public bool HasUncommittedChanges { get; private init; }

    public static RepositoryInformation GetRepositoryInformationForPath(string path)
    {
        using (Repository repo = new Repository(path))
        {
            return new RepositoryInformation { HasUncommittedChanges = repo.RetrieveStatus().IsDirty };
        }
    }
}
