// Stand-in for the platform's query filters (BrariVan.Utility.Filter), as LiteDB expressions on a
// stored property.
using LiteDB;

namespace BrariVan.Utility.Filter
{
    public class Parameter
    {
        private readonly BsonExpression _expression;

        private Parameter(BsonExpression expression)
        {
            _expression = expression;
        }

        internal BsonExpression Expression
        {
            get { return _expression; }
        }

        public static Parameter LessThan(string name, object value)
        {
            return new Parameter(Query.LT(name, new BsonValue(value)));
        }

        public static Parameter IsNull(string name)
        {
            return new Parameter(Query.EQ(name, BsonValue.Null));
        }

        public static Parameter IsNotNull(string name)
        {
            return new Parameter(Query.Not(name, BsonValue.Null));
        }

        public static Parameter Equal(string name, object value)
        {
            return new Parameter(Query.EQ(name, new BsonValue(value)));
        }
    }
}
