// Stand-in for System.DirectoryServices, which works on Windows only. It has only the members that
// ADSyn calls and hands each of them on to System.DirectoryServices.Protocols: an anonymous bind to
// the host and port of an LDAP://host:port/DN path. Each search opens and closes its own connection,
// so Dispose has nothing to release.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly string Server;
        internal readonly string DistinguishedName;
        PropertyCollection properties;

        public DirectoryEntry(string path)
        {
            string rest = path.Substring("LDAP://".Length);
            int slash = rest.IndexOf('/');
            Server = rest.Substring(0, slash);
            DistinguishedName = rest.Substring(slash + 1);
        }

        /// <summary>
        /// Takes a member that Invoke("Members") returns: the member's LDAP path.
        /// </summary>
        public DirectoryEntry(object adsObject) : this((string)adsObject)
        {
        }

        public PropertyCollection Properties
        {
            get { return properties ??= Search("(objectClass=*)", SearchScope.Base).Single().Properties; }
        }

        /// <summary>
        /// Only "Members": the LDAP paths of the entries in the group's member attribute.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "Members")
                throw new NotSupportedException(methodName);
            return Properties.TryGetValue("member", out object[] members)
                ? members.Select(dn => (object)("LDAP://" + Server + "/" + dn)).ToList()
                : new List<object>();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A pageSize above 0 asks for the entries page by page. Without pages, a search that passes the
        /// server's size limit gives the entries up to it, as in Active Directory.
        /// </summary>
        internal SearchResultCollection Search(string filter, SearchScope scope, int pageSize = 0)
        {
            string[] hostAndPort = Server.Split(':');
            var identifier = new LdapDirectoryIdentifier(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 389);
            using (var connection = new LdapConnection(identifier) { AuthType = AuthType.Anonymous })
            {
                connection.SessionOptions.ProtocolVersion = 3;
                var request = new SearchRequest(DistinguishedName, filter, scope);
                var page = new PageResultRequestControl(pageSize);
                if (pageSize > 0)
                    request.Controls.Add(page);
                var results = new SearchResultCollection();
                do
                {
                    SearchResponse response;
                    try
                    {
                        response = (SearchResponse)connection.SendRequest(request);
                    }
                    catch (DirectoryOperationException e) when (e.Response.ResultCode == ResultCode.SizeLimitExceeded)
                    {
                        response = (SearchResponse)e.Response;
                    }
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        var result = new SearchResult { Path = "LDAP://" + Server + "/" + entry.DistinguishedName };
                        // Protocols keeps no order of the attributes, so their names come sorted.
                        foreach (DirectoryAttribute attribute in entry.Attributes.Values.Cast<DirectoryAttribute>().OrderBy(a => a.Name, StringComparer.Ordinal))
                            result.Properties[attribute.Name] = attribute.GetValues(typeof(string));
                        results.Add(result);
                    }
                    page.Cookie = response.Controls.OfType<PageResultResponseControl>().SingleOrDefault()?.Cookie ?? new byte[0];
                }
                while (page.Cookie.Length > 0);
                return results;
            }
        }
    }

    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry searchRoot;
        readonly string filter;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            this.searchRoot = searchRoot;
            this.filter = filter;
        }

        public SortOption Sort { get; set; }

        public int PageSize { get; set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// A subtree search under the entry's DN, sorted on the first value of Sort's property.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            SearchResultCollection results = searchRoot.Search(filter, SearchScope.Subtree, PageSize);
            if (Sort != null)
                results.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Properties[Sort.PropertyName][0], b.Properties[Sort.PropertyName][0]));
            return results;
        }
    }

    public enum SortDirection
    {
        Ascending
    }

    public class SortOption
    {
        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    public class SearchResult
    {
        public string Path { get; internal set; }
        public PropertyCollection Properties { get; } = new PropertyCollection();
    }

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Attribute values by name, matched case-insensitively as in Active Directory.
    /// </summary>
    public class PropertyCollection : Dictionary<string, object[]>
    {
        public PropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public ICollection PropertyNames
        {
            get { return Keys; }
        }
    }
}
