// Stand-in for the platform's data access layer (BrariVan.Core.DataAccess). It hands the storage
// on to LiteDB: one data file per process, named by the "dataFile" parameter's path in the
// configuration's "DataAccess" section (":memory:" keeps it in memory), one collection per type
// with Int32 ids. A session is a LiteDB transaction, which LiteDB keeps per thread.
using System;
using System.Collections;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Utility.Filter;
using LiteDB;

namespace BrariVan.Core.DataAccess
{
    /// <summary>
    /// Serializable, since it crosses remoting. A session opened on a thread that already has one
    /// joins that one, and closing it leaves the transaction to the session that began it.
    /// </summary>
    [Serializable]
    public class DBSession
    {
        private readonly bool _ownsTransaction;

        internal DBSession(bool ownsTransaction)
        {
            _ownsTransaction = ownsTransaction;
        }

        internal bool OwnsTransaction
        {
            get { return _ownsTransaction; }
        }
    }

    public static class DataAccessFactory
    {
        public static DataAccess GetInstance()
        {
            return new DataAccess();
        }
    }

    public class DataAccess : IDisposable
    {
        private static readonly object DatabaseLock = new object();
        private static readonly BsonMapper Mapper = new BsonMapper
        {
            SerializeNullValues = true,
            TrimWhitespace = false,
            EmptyStringToNull = false
        };
        private static LiteDatabase _database;

        private static LiteDatabase Database
        {
            get
            {
                lock (DatabaseLock)
                {
                    if (_database == null)
                    {
                        using (BrariVan.Core.Configuration.Configuration configuration = ConfigurationFactory.GetInstance())
                        {
                            string path = configuration.GetSection("DataAccess").GetParameter("dataFile").GetAttribute("path").Value;
                            _database = new LiteDatabase(path, Mapper);
                        }
                    }
                    return _database;
                }
            }
        }

        public DBSession OpenSession(SecurityCredentials credentials)
        {
            return new DBSession(Database.BeginTrans());
        }

        /// <summary>
        /// Commits the session's work, or rolls it back when commit is false.
        /// </summary>
        public void CloseSession(DBSession session, bool commit)
        {
            if (!session.OwnsTransaction)
            {
                return;
            }
            if (commit)
            {
                Database.Commit();
            }
            else
            {
                Database.Rollback();
            }
        }

        /// <summary>
        /// Returns the objects of the type that match every filter parameter, sorted by the order
        /// expression when one is given.
        /// </summary>
        public IList RetrieveObjects(DBSession session, Type type, IList parameters, string order)
        {
            ILiteQueryable<BsonDocument> query = Collection(type).Query();
            foreach (Parameter parameter in parameters)
            {
                query = query.Where(parameter.Expression);
            }
            if (order != null)
            {
                query = query.OrderBy(order);
            }
            ArrayList result = new ArrayList();
            foreach (BsonDocument document in query.ToEnumerable())
            {
                result.Add(Mapper.ToObject(type, document));
            }
            return result;
        }

        /// <summary>
        /// Returns the object with that id, or null.
        /// </summary>
        public object RetrieveObject(SecurityCredentials credentials, Type type, int id)
        {
            BsonDocument document = Collection(type).FindById(id);
            return document == null ? null : Mapper.ToObject(type, document);
        }

        /// <summary>
        /// Stores a new object and sets its Id property to the id it was given.
        /// </summary>
        public void InsertObject(DBSession session, object entity)
        {
            BsonDocument document = Mapper.ToDocument(entity.GetType(), entity);
            if (document["_id"] == 0)
            {
                document.Remove("_id");
            }
            BsonValue id = Collection(entity.GetType()).Insert(document);
            entity.GetType().GetProperty("Id").SetValue(entity, id.AsInt32, null);
        }

        public void UpdateObject(DBSession session, object entity)
        {
            Collection(entity.GetType()).Update(Mapper.ToDocument(entity.GetType(), entity));
        }

        public void DeleteObject(DBSession session, object entity)
        {
            Collection(entity.GetType()).Delete(Mapper.ToDocument(entity.GetType(), entity)["_id"]);
        }

        private static ILiteCollection<BsonDocument> Collection(Type type)
        {
            return Database.GetCollection(type.Name, BsonAutoId.Int32);
        }

        public void Dispose()
        {
        }
    }
}
