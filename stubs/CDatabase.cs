// STAND-IN for the document database server that the product runs on, which can't be had here.
// Each document is kept in memory as a System.Text.Json copy, by type and Guid; queries run on fresh copies.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SELDAREX_Database;

namespace Stubs
{
    public class CDatabase : IDatabase
    {
        private Dictionary<System.Type, Dictionary<string, string>> _documents = new Dictionary<System.Type, Dictionary<string, string>>();

        private Dictionary<string, string> collection<T>()
        {
            if (!_documents.ContainsKey(typeof(T))) _documents.Add(typeof(T), new Dictionary<string, string>());
            return _documents[typeof(T)];
        }

        public IQueryable<T> Queryable<T>() where T : CDocument
        {
            return collection<T>().Values.Select(json => JsonSerializer.Deserialize<T>(json)).ToList().AsQueryable();
        }

        public CResult Save<T>(T document) where T : CDocument
        {
            if (string.IsNullOrEmpty(document.Guid)) document.Guid = System.Guid.NewGuid().ToString();
            collection<T>()[document.Guid] = JsonSerializer.Serialize(document);
            return new CResult();
        }

        // In memory, all the guids go in one batch
        public CResult Delete<T>(string[] guids, int batchSize) where T : CDocument
        {
            foreach (string guid in guids)
            {
                collection<T>().Remove(guid);
            }
            return new CResult();
        }
    }
}
