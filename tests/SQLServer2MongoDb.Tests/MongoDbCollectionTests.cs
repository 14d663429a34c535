using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using SQLServer2MongoDb.Database;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    public class MongoDbCollectionTests
    {
        /// <summary>
        /// A collection that takes the first find request it gets and ends it there, so the filter
        /// and projection the helper built can be read without a server.
        /// </summary>
        private class CaptureCollection : RealProxy
        {
            public object[] Args;

            public CaptureCollection() : base(typeof(IMongoCollection<BsonDocument>)) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName == "get_DocumentSerializer")
                {
                    return new ReturnMessage(BsonDocumentSerializer.Instance, null, 0, call.LogicalCallContext, call);
                }
                Args = call.Args;
                return new ReturnMessage(new OperationCanceledException(), call);
            }
        }

        private static string Find(Action<MongoDbCollection<BsonDocument>> find, int arg = 0)
        {
            var capture = new CaptureCollection();
            Assert.Throws<OperationCanceledException>(() => find(new MongoDbCollection<BsonDocument>(null, (IMongoCollection<BsonDocument>)capture.GetTransparentProxy())));
            var value = capture.Args[arg];
            var filter = value as FilterDefinition<BsonDocument>;
            return filter != null
                ? filter.Render(new RenderArgs<BsonDocument>(BsonDocumentSerializer.Instance, BsonSerializer.SerializerRegistry)).ToString()
                : ((FindOptions<BsonDocument, BsonDocument>)value).Projection.Render(new RenderArgs<BsonDocument>(BsonDocumentSerializer.Instance, BsonSerializer.SerializerRegistry)).Document.ToString();
        }

        [Fact]
        public void FindsSendTheFilterAndProjectionTheyAreGiven()
        {
            // An OR date key matches either the earlier keys or its own whole day.
            var day = new DateTime(2020, 3, 5, 14, 30, 0, DateTimeKind.Utc);
            var parms = new Dictionary<string, object> { { "code", "A1" }, { "cv__14_or__12_born", day } };
            var expected = "{ \"$or\" : [{ \"code\" : \"A1\" }, { \"born\" : { \"$gte\" : ISODate(\"2020-03-05T00:00:00Z\"), \"$lte\" : ISODate(\"2020-03-05T23:59:59Z\") } }] }";
            Assert.Equal(expected, Find(c => c.FindOne(parms)));
            Assert.Equal(expected, Find(c => c.FindAll(parms)));

            // With no fields to select every field is returned.
            Assert.Equal("{ }", Find(c => c.Find(new Dictionary<string, object>(), new List<string>()), 1));
        }
    }
}
