/*
 * Adapts the request context to ICacheHolder: entries live in the application cache, keys map to
 * files under App_Data, and each stored entry expires when its dependency file changes. Context
 * must be set before any member is called.
 */
using System.Web;
using System.Web.Caching;

namespace WebAuthProxy.ApiWorker
{
    struct HttpContextCache : ICacheHolder
    {
        public HttpContext Context { get; set; }
        public object Get(string key)
        {
            return Context.Cache.Get(key);
        }

        public string ResolveFilePath(string key)
        {
            return Context.Server.MapPath(string.Format(@"~/App_Data/{0}", key));
        }

        public void Set(string key, object value, string fileDependency)
        {
            Context.Cache.Insert(key, value, new CacheDependency(fileDependency));
        }
    }
}
