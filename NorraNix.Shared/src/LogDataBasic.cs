/*
 * Holds the repository owner, repository name, slug, version and modified flag for a logged item,
 * filled either from a repository URL or from an owner and name given separately.
 */
using System.Linq;

namespace NorraNix.Shared
{
    public class LogDataBasic
    {
        public virtual string Slug { get; set; }
        public virtual int Version { get; set; }
        public virtual bool Modified { get; set; }
        public virtual string RepoOwner { get; set; }
        public virtual string RepoName { get; set; }

        public LogDataBasic(string repo, string slug, int version = 1, bool modified = false)
        {
            if (!string.IsNullOrEmpty(repo))
            {
                string ownerAndName = repo.ToLower().Replace("https://github.com/", "");
                if (!string.IsNullOrEmpty(ownerAndName))
                {
                    string[] parts = ownerAndName.Split('/');
                    RepoOwner = parts.First();
                    RepoName = parts.Last();
                }
            }
            init(slug, version, modified);
        }

        public LogDataBasic(string repoOwner, string repoName, string slug, int version = 1, bool modified = false)
        {
            RepoOwner = repoOwner;
            RepoName = repoName;
            init(slug, version, modified);
        }

        private void init(string slug, int version = 1, bool modified = false)
        {
            Slug = slug;
            Version = version;
            Modified = modified;
        }
    }
}
