/*
 * Wraps one typed MongoDB collection in synchronous helpers for paged reads, queries built from a
 * field-to-value dictionary, a single insert, and update or delete by `_id`. Each query method
 * builds a driver filter from the dictionary's first entry, then folds the remaining entries into
 * it in enumeration order. Some methods read prefixes on the keys to choose the operator. The
 * projected `Find` reads comparison prefixes. `FindOne` and `FindAll` read whole-day (`cv__14_`),
 * time-of-day (`cv__15_`) and OR-join (`or__12_`) prefixes. The only shared state is the
 * collection and database reference set once in the constructor; every method calls the driver
 * directly on that collection.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Generic over the stored document type; the update helper only writes anything when `T` is
    /// `BsonDocument`, while the read, insert and delete helpers work with any mapped type.
    /// </summary>
    public class MongoDbCollection<T>
    {
        /// <summary>
        /// Every read and write below runs against this collection; the setter is private, so the
        /// constructor fixes the target for the wrapper's lifetime.
        /// </summary>
        public IMongoCollection<T> collection { get; private set; }
        public MongoDb db { get; private set; }

        public MongoDbCollection(MongoDb db, IMongoCollection<T> collection)
        {
            this.db = db;
            this.collection = collection;
        }

        #region Collection

        /// <summary>
        /// 集合全部内容, 有分页功能
        /// </summary>
        /// <param name="offset">0 起始, -1 无分页</param>
        /// <param name="limit">0 显示数量, -1 无分页</param>
        /// <returns>集合全部内容</returns>
        public List<T> GetAll(int offset = -1, int limit = -1)
        {
            // `-1` is the "not applied" value for each side. For example, `offset` 20 and `limit`
            // 10 skip twenty documents and return the next ten in the server's natural order,
            // since no sort is applied.
            if (offset != -1 && limit != -1)
            {
                // 分页
                return collection.Find(_ => true).Skip(offset).Limit(limit).ToList();
            }
            else if (offset != -1 && limit == -1)
            {
                // 只有起点
                return collection.Find(_ => true).Skip(offset).ToList();
            }
            else if (offset == -1 && limit != -1)
            {
                return collection.Find(_ => true).Limit(limit).ToList();
            }
            else
            {
                // With both sides at `-1`, the whole collection is loaded into a list in memory.
                return collection.Find(_ => true).ToList();
            }
        }

        #endregion

        #region FindMore

        /// <summary>
        /// 按条件搜索
        /// </summary>
        /// <typeparam name="T">文档类型</typeparam>
        /// <param name="queryFilter">搜索条件</param>
        /// <returns>搜索的所有文档</returns>
        public List<T> Find(Dictionary<string, object> queryFilter)
        {
            // All entries are joined with AND as plain equality tests; keys are used as field
            // names exactly as given, with no prefix parsing.
            var filterBuilder = Builders<T>.Filter;
            // The empty-key pair marks "nothing read". It survives only when the dictionary is
            // empty, so an empty filter returns null here rather than every document.
            var first = new KeyValuePair<string, object>("", "");
            foreach (var item in queryFilter)
            {
                first = item;
                break;
            }
            if (first.Key == "")
            {
                return null;
            }
            // The first entry seeds the filter because the later `&=` steps need an existing
            // definition to combine with.
            var filter = filterBuilder.Eq<object>(first.Key, first.Value);
            foreach (var item in queryFilter)
            {
                // Dictionary keys are unique, so this test skips only the entry already used as
                // the seed.
                if (item.Key != first.Key)
                {
                    filter &= filterBuilder.Eq<object>(item.Key, item.Value);
                }
            }
            return collection.FindSync(filter).ToList();
        }

        /// <summary>
        /// 按条件搜索
        /// </summary>
        /// <typeparam name="T">文档类型</typeparam>
        /// <param name="queryFilter">搜索条件</param>
        /// <param name="selectFields">只显示字段</param>
        /// <returns>搜索的所有文档</returns>
        public List<T> Find(Dictionary<string, object> queryFilter, List<string> selectFields)
        {
            // 处理要显示的字段
            var temp = "{";
            foreach (var item in selectFields)
            {
                // Builds a projection string such as "{'a': 1, 'b': 1}". TrimEnd removes the
                // trailing ", ". With an empty list the projection is "{}", which selects every
                // field.
                temp += string.Format("'{0}': 1, ", item);
            }
            temp = temp.TrimEnd(',', ' ');
            // The hand-built string converts implicitly to a projection definition, which the
            // driver parses as a JSON document when the query runs.
            var findFileter = new FindOptions<T>()
            {
                Projection = temp + "}"
            };
            if (queryFilter.Count > 0)
            {
                var filterBuilder = Builders<T>.Filter;
                var first = new KeyValuePair<string, object>("", "");
                foreach (var item in queryFilter)
                {
                    first = item;
                    break;
                }
                FilterDefinition<T> filter;

                // 处理数字参数
                if (first.Key.StartsWith("_lt__3"))
                {
                    filter = filterBuilder.Lt<object>(first.Key.Substring(6), first.Value);
                }
                else if (first.Key.StartsWith("_gt__3"))
                {
                    filter = filterBuilder.Gt<object>(first.Key.Substring(6), first.Value);
                }
                else if (first.Key.StartsWith("_lte__3"))
                {
                    filter = filterBuilder.Lte<object>(first.Key.Substring(7), first.Value);
                }
                else if (first.Key.StartsWith("_gte__3"))
                {
                    filter = filterBuilder.Gte<object>(first.Key.Substring(7), first.Value);
                }
                else if (first.Key.StartsWith("_ne__3"))
                {
                    filter = filterBuilder.Ne<object>(first.Key.Substring(6), first.Value);
                }
                else
                {
                    filter = filterBuilder.Eq<object>(first.Key, first.Value);
                }
                // Remaining entries use the same prefix mapping and are each ANDed onto the seed,
                // so `{"_gt__3age": 18, "_lt__3age": 65}` selects ages strictly between 18 and 65.
                foreach (var item in queryFilter)
                {
                    if (item.Key != first.Key)
                    {
                        // 处理数字参数
                        if (item.Key.StartsWith("_lt__3"))
                        {
                            filter &= filterBuilder.Lt<object>(item.Key.Substring(6), item.Value);
                        }
                        else if (item.Key.StartsWith("_gt__3"))
                        {
                            filter &= filterBuilder.Gt<object>(item.Key.Substring(6), item.Value);
                        }
                        else if (item.Key.StartsWith("_lte__3"))
                        {
                            filter &= filterBuilder.Lte<object>(item.Key.Substring(7), item.Value);
                        }
                        else if (item.Key.StartsWith("_gte__3"))
                        {
                            filter &= filterBuilder.Gte<object>(item.Key.Substring(7), item.Value);
                        }
                        else if (item.Key.StartsWith("_ne__3"))
                        {
                            filter &= filterBuilder.Ne<object>(item.Key.Substring(6), item.Value);
                        }
                        else
                        {
                            filter &= filterBuilder.Eq<object>(item.Key, item.Value);
                        }
                    }
                }
                return collection.FindSync(filter, findFileter).ToList();
            }
            return collection.FindSync(_ => true, findFileter).ToList();
        }

        #endregion FindMore

        #region FindOne

        /// <summary>
        /// 查找单个文档
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        /// <returns>文档</returns>        
        public T FindOne(string key, object value)
        {
            // Single equality test on one field; returns the first match, or `default(T)` (null
            // for reference types) when nothing matches.
            var filter = Builders<T>.Filter.Eq<object>(key, value);
            return collection.FindSync(filter).FirstOrDefault();
        }

        /// <summary>
        /// Joins conditions with AND unless a key carries `or__12_`, in which case that condition
        /// is ORed with everything built before it. Returns only the first matching document.
        /// </summary>
        public T FindOne(Dictionary<string, object> queryFilter)
        {
            var filterBuilder = Builders<T>.Filter;
            var first = new KeyValuePair<string, object>("", "");
            foreach (var item in queryFilter)
            {
                first = item;
                break;
            }
            if (first.Key == "")
            {
                // An empty dictionary yields `default(T)` without querying.
                return default(T);
            }
            FilterDefinition<T> filter = null;


            // Holds the field name the seed condition used, so the loop below can recognise
            // entries on that same field.
            var targetKey = first.Key;
            // A DateTime value under `cv__14_` matches the whole calendar day. For example, a
            // value at 14:30 on some day gives `Gte` 00:00:00 and `Lte` 23:59:59 of that day, via
            // `Date.AddDays(1).AddSeconds(-1)`. If the value is not a DateTime, control falls to
            // the plain equality branch with the prefix still in the field name.
            if (first.Key.StartsWith("cv__14_") && first.Value != null && first.Value is DateTime)
            {
                filter = filterBuilder.Gte<DateTime>(first.Key.Substring(7), ((DateTime)first.Value).Date);
                filter &= filterBuilder.Lte<DateTime>(first.Key.Substring(7), ((DateTime)first.Value).Date.AddDays(1).AddSeconds(-1));
                targetKey = first.Key.Substring(7);
            }
            else if (first.Key.StartsWith("cv__15_") && first.Value != null && first.Value is DateTime)
            {
                // A DateTime value under `cv__15_` is compared as a `TimeSpan` against a
                // time-of-day field. Only its time part is used: 14:30 gives the range 14:30:00 to
                // 23:59:59.
                filter = filterBuilder.Gte<TimeSpan>(first.Key.Substring(7), ((DateTime)first.Value).TimeOfDay);
                filter &= filterBuilder.Lte<TimeSpan>(first.Key.Substring(7), new TimeSpan(23, 59, 59));
                targetKey = first.Key.Substring(7);
            }
            else
            {
                filter = filterBuilder.Eq<object>(first.Key, first.Value);
            }

            // Each key is stripped in a fixed order: the date/time marker first, then `or__12_`.
            // So `"cv__14_or__12_created"` becomes field `created`, with a day range joined by OR.
            // `Substring(7)` always cuts the first seven characters, so the date/time marker must
            // be at the start of the key for this to work.
            foreach (var item in queryFilter)
            {
                var tempKey = item.Key;
                var isDate = tempKey.Contains("cv__14_");
                var isTime = tempKey.Contains("cv__15_");
                if (isDate)
                {
                    tempKey = tempKey.Substring(7);
                }
                if (isTime)
                {
                    tempKey = tempKey.Substring(7);
                }
                var key = tempKey.StartsWith("or__12_") ? tempKey.Substring(7) : tempKey;
                // Entries whose stripped field equals `targetKey` are skipped. This drops the seed
                // entry itself and also any other condition on the same field.
                if (key != targetKey)
                {
                    // A `cv__14_` key whose value is not a DateTime skips this branch. It then
                    // becomes an equality test on the stripped field name.
                    if (isDate && item.Value != null && item.Value is DateTime)
                    {
                        if (tempKey.StartsWith("or__12_"))
                        {
                            // The whole day range is one or-term joined with | to everything built
                            // so far, giving previous OR (Gte AND Lte). Conditions are applied in
                            // the dictionary's enumeration order.
                            filter = filter | (filterBuilder.Gte<DateTime>(key, ((DateTime)item.Value).Date)
                                & filterBuilder.Lte<DateTime>(key, ((DateTime)item.Value).Date.AddDays(1).AddSeconds(-1)));
                        }
                        else
                        {
                            // Both bounds are ANDed onto the running filter, so the field must
                            // fall inside that day.
                            filter &= filterBuilder.Gte<DateTime>(key, ((DateTime)item.Value).Date);
                            filter &= filterBuilder.Lte<DateTime>(key, ((DateTime)item.Value).Date.AddDays(1).AddSeconds(-1));
                        }

                    }
                    else if (isTime && item.Value != null && item.Value is DateTime)
                    {
                        if (tempKey.StartsWith("or__12_"))
                        {
                            // The time-of-day window is ORed with the running filter as one
                            // grouped term, mirroring the date case above.
                            filter = filter | (filterBuilder.Gte<TimeSpan>(key, ((DateTime)item.Value).TimeOfDay)
                                & filterBuilder.Lte<TimeSpan>(key, new TimeSpan(23, 59, 59)));
                        }
                        else
                        {
                            filter &= filterBuilder.Gte<TimeSpan>(key, ((DateTime)item.Value).TimeOfDay);
                            filter &= filterBuilder.Lte<TimeSpan>(key, new TimeSpan(23, 59, 59));
                        }

                    }
                    else
                    {
                        if (tempKey.StartsWith("or__12_"))
                        {
                            // OR applies to everything built so far. For example, `{a:1,
                            // or__12_b:2, c:3}` enumerated in that order gives `((a = 1) OR (b =
                            // 2)) AND c = 3`.
                            filter = filter | filterBuilder.Eq<object>(key, item.Value);
                        }
                        else
                        {
                            filter &= filterBuilder.Eq<object>(key, item.Value);
                        }
                    }
                }
            }
            // Only the first match is returned; with no match the result is `default(T)`.
            return collection.FindSync(filter).FirstOrDefault();
        }

        /// <summary>
        /// Builds the filter with the same key-prefix rules as the dictionary overload of
        /// `FindOne`, but returns every matching document. An empty dictionary returns null.
        /// </summary>
        public List<T> FindAll(Dictionary<string, object> queryFilter)
        {
            var filterBuilder = Builders<T>.Filter;
            var first = new KeyValuePair<string, object>("", "");
            foreach (var item in queryFilter)
            {
                first = item;
                break;
            }
            if (first.Key == "")
            {
                return null;
            }
            FilterDefinition<T> filter = null;


            var targetKey = first.Key;
            if (first.Key.StartsWith("cv__14_") && first.Value != null && first.Value is DateTime)
            {
                // `targetKey` is set before the filter here, but the result is the same as in
                // `FindOne`: the seed field without its `cv__14_` marker.
                targetKey = first.Key.Substring(7);
                filter = filterBuilder.Gte<DateTime>(first.Key.Substring(7), ((DateTime)first.Value).Date);
                filter &= filterBuilder.Lte<DateTime>(first.Key.Substring(7), ((DateTime)first.Value).Date.AddDays(1).AddSeconds(-1));
            }
            else if (first.Key.StartsWith("cv__15_") && first.Value != null && first.Value is DateTime)
            {
                targetKey = first.Key.Substring(7);
                // The seed gets the same `TimeSpan` window as `FindOne`: from the value's time of
                // day up to 23:59:59.
                filter = filterBuilder.Gte<TimeSpan>(first.Key.Substring(7), ((DateTime)first.Value).TimeOfDay);
                filter &= filterBuilder.Lte<TimeSpan>(first.Key.Substring(7), new TimeSpan(23, 59, 59));
            }
            else
            {
                filter = filterBuilder.Eq<object>(first.Key, first.Value);
            }

            // Key stripping, skipping of the seed field and the AND/OR joining match the
            // dictionary overload of `FindOne` step for step.
            foreach (var item in queryFilter)
            {
                var tempKey = item.Key;
                var isDate = tempKey.Contains("cv__14_");
                var isTime = tempKey.Contains("cv__15_");
                if (isDate)
                {
                    tempKey = tempKey.Substring(7);
                }
                if (isTime)
                {
                    tempKey = tempKey.Substring(7);
                }
                var key = tempKey.StartsWith("or__12_") ? tempKey.Substring(7) : tempKey;
                if (key != targetKey)
                {
                    if (isDate && item.Value != null && item.Value is DateTime)
                    {
                        if (tempKey.StartsWith("or__12_"))
                        {
                            filter = filter | (filterBuilder.Gte<DateTime>(key, ((DateTime)item.Value).Date)
                                & filterBuilder.Lte<DateTime>(key, ((DateTime)item.Value).Date.AddDays(1).AddSeconds(-1)));
                        }
                        else
                        {
                            filter &= filterBuilder.Gte<DateTime>(key, ((DateTime)item.Value).Date);
                            filter &= filterBuilder.Lte<DateTime>(key, ((DateTime)item.Value).Date.AddDays(1).AddSeconds(-1));
                        }

                    }
                    else if (isTime && item.Value != null && item.Value is DateTime)
                    {
                        if (tempKey.StartsWith("or__12_"))
                        {
                            filter = filter | (filterBuilder.Gte<TimeSpan>(key, ((DateTime)item.Value).TimeOfDay)
                                & filterBuilder.Lte<TimeSpan>(key, new TimeSpan(23, 59, 59)));
                        }
                        else
                        {
                            filter &= filterBuilder.Gte<TimeSpan>(key, ((DateTime)item.Value).TimeOfDay);
                            filter &= filterBuilder.Lte<TimeSpan>(key, new TimeSpan(23, 59, 59));
                        }

                    }
                    else
                    {
                        if (tempKey.StartsWith("or__12_"))
                        {
                            // The OR term wraps everything built before it, so where an `or__12_`
                            // entry falls in enumeration order changes the grouping.
                            filter = filter | filterBuilder.Eq<object>(key, item.Value);
                        }
                        else
                        {
                            filter &= filterBuilder.Eq<object>(key, item.Value);
                        }
                    }
                }
            }
            // All matches are materialised into a list.
            return collection.FindSync(filter).ToList();
        }

        /// <summary>
        /// 按条件搜索一个文档
        /// </summary>
        /// <typeparam name="T">文档类型</typeparam>
        /// <param name="queryFilter">搜索条件</param>
        /// <returns>搜索文档</returns>
        public T FindOrOne(Dictionary<string, object> queryFilter)
        {
            // Every entry is joined with OR as a literal equality test, with no prefix parsing.
            // For example, `{a:1, b:2}` returns the first document where `a` is 1 or `b` is 2.
            var filterBuilder = Builders<T>.Filter;
            var first = new KeyValuePair<string, object>("", "");
            foreach (var item in queryFilter)
            {
                first = item;
                break;
            }
            if (first.Key == "")
            {
                // An empty dictionary yields `default(T)` without querying.
                return default(T);
            }
            var filter = filterBuilder.Eq<object>(first.Key, first.Value);
            foreach (var item in queryFilter)
            {
                if (item.Key != first.Key)
                {
                    // `|=` widens the match set, unlike the `&=` used in `Find`, so each extra
                    // entry can only add candidates.
                    filter |= filterBuilder.Eq<object>(item.Key, item.Value);
                }
            }
            return collection.FindSync(filter).FirstOrDefault();
        }

        #endregion FindOne

        #region Insert

        /// <summary>
        /// 插入一个文档
        /// </summary>
        /// <param name="document">被插入的文档</param>
        public void InsertOne(T document)
        {
            // Writes the document as given; no timestamps are added here, unlike `UpdateOne`.
            collection.InsertOne(document);
        }

        #endregion Insert

        #region Update
        /// <summary>
        /// 更新一个文档
        /// </summary>
        /// <param name="id">被更新文档的id</param>
        /// <param name="document">新文档</param>
        /// <returns>更新的结果</returns>
        public UpdateResult UpdateOne(BsonValue id, T document)
        {
            // The id is compared as a `BsonValue`, so its BSON type must match the stored `_id`;
            // for example, an ObjectId must be passed as a `BsonObjectId`, not as a string.
            var filter = Builders<T>.Filter.Eq<BsonValue>("_id", id);
            // `updated_at` is always set to the current UTC time, and this also seeds the update
            // chain that the loop extends.
            var updateDefinition = Builders<T>.Update.Set<DateTime>("updated_at", DateTime.UtcNow);
            // Only a `BsonDocument` is copied field by field. For any other `T`, the method
            // returns null and writes nothing.
            if (document is BsonDocument)
            {
                foreach (var item in document as BsonDocument)
                {
                    // These fields are skipped so the id and creation time are never overwritten
                    // and `updated_at` keeps the fresh timestamp set above.
                    if (item.Name == "_id" || item.Name == "updated_at" || item.Name == "created_at" || item.Name == "__v")
                    {
                        continue;
                    }
                    // Each field becomes its own `$set`, so fields absent from `document` stay
                    // unchanged in the stored document; a partial document updates just its own
                    // fields.
                    updateDefinition = updateDefinition.Set(item.Name, item.Value);
                }
                // At most one document is changed; when no document has that id, the result
                // reports zero matched.
                return collection.UpdateOne(filter, updateDefinition);
            }
            return null;
        }

        #endregion Update

        #region Delete
        /// <summary>
        /// 删除一个文档
        /// </summary>
        /// <param name="id">被删除文档的id</param>
        /// <returns>删除的结果</returns>
        public DeleteResult DeleteOne(BsonValue id)
        {
            // Removes at most one document with that `_id`; the returned result reports zero
            // deleted when none matched.
            var filter = Builders<T>.Filter.Eq<BsonValue>("_id", id);
            return collection.DeleteOne(filter);
        }
        #endregion
    }
}
