// Stand-in for the CRM server: an in-memory organization service, and the factory that hands it
// out, with only the calls that the plug-ins make.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn
{
    public class OrganizationService : IOrganizationService, IOrganizationServiceFactory
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>();
        private readonly Dictionary<string, string> primaryIdAttributes = new Dictionary<string, string>();
        private readonly Dictionary<string, List<AttributeMetadata>> attributes = new Dictionary<string, List<AttributeMetadata>>();

        /// <summary>
        /// Ignores userId and returns this same instance; the platform's factory returns a service
        /// that acts as the given user, or as the system user for null.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return this;
        }

        /// <summary>
        /// Names an entity's primary id attribute where it isn't "&lt;logical name&gt;id", as for
        /// activities ("activityid").
        /// </summary>
        public void DeclarePrimaryIdAttribute(string entityName, string attributeName)
        {
            primaryIdAttributes[entityName] = attributeName;
        }

        /// <summary>
        /// Declares the attributes that an entity already has in the organisation.
        /// </summary>
        public void DeclareAttributes(string entityName, params AttributeMetadata[] existing)
        {
            if (!attributes.ContainsKey(entityName)) attributes[entityName] = new List<AttributeMetadata>();
            attributes[entityName].AddRange(existing);
        }

        public Guid Create(Entity entity)
        {
            Guid id = IdOf(entity);
            if (id == Guid.Empty) id = Guid.NewGuid();
            Entity copy = new Entity(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes) copy[attribute.Key] = attribute.Value;
            copy[PrimaryIdAttribute(entity.LogicalName)] = id;
            // An existing id is silently overwritten here, and any entity or attribute name is
            // accepted; the server refuses a duplicate id and attributes that its metadata does
            // not define.
            Table(entity.LogicalName)[id] = copy;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity record = Find(entity.LogicalName, IdOf(entity));
            foreach (var attribute in entity.Attributes) record[attribute.Key] = attribute.Value;
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            // Only this row is removed; the server also applies the relationships' cascade rules
            // to related rows.
            Table(entityName).Remove(id);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            FetchExpression fetch = query as FetchExpression;
            QueryExpression expression = fetch != null ? ToQuery(fetch) : (QueryExpression)query;

            // Only the top-level conditions are applied, all joined by AND and compared as
            // case-insensitive text, with only Equal and NotEqual. Unlike the server, this ignores
            // nested filters, an OR filter operator and linked entities.
            List<Entity> rows = Table(expression.EntityName).Values
                .Where(record => expression.Criteria.Conditions.All(condition => Holds(record, condition)))
                .OrderBy(record => record, Comparer<Entity>.Create((a, b) => CompareByOrders(a, b, expression.Orders)))
                .Take(expression.TopCount ?? int.MaxValue)
                .ToList();

            int skip = 0;
            int take = rows.Count;
            PagingInfo page = expression.PageInfo;
            if (page != null && page.Count > 0)
            {
                skip = Math.Max(page.PageNumber - 1, 0) * page.Count;
                take = page.Count;
            }
            EntityCollection result = new EntityCollection { EntityName = expression.EntityName };
            result.Entities.AddRange(rows.Skip(skip).Take(take).Select(record => Project(record, expression.ColumnSet)));
            result.MoreRecords = skip + take < rows.Count;
            // The cookie is just the page number; the server returns an XML paging cookie.
            result.PagingCookie = result.MoreRecords ? page.PageNumber.ToString(CultureInfo.InvariantCulture) : null;
            return result;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveEntityRequest retrieveEntity)
            {
                EntityMetadata metadata = new EntityMetadata { LogicalName = retrieveEntity.LogicalName };
                // EntityFilters is ignored and the attributes always come back; the server fills
                // them only when the filter asks for attributes.
                typeof(EntityMetadata).GetProperty("Attributes").SetValue(metadata, AttributesOf(retrieveEntity.LogicalName).ToArray());
                RetrieveEntityResponse response = new RetrieveEntityResponse();
                response.Results["EntityMetadata"] = metadata;
                return response;
            }
            if (request is CreateAttributeRequest createAttribute)
            {
                AddAttribute(createAttribute.EntityName, createAttribute.Attribute);
                return new CreateAttributeResponse();
            }
            if (request is CreateOneToManyRequest createOneToMany)
            {
                OneToManyRelationshipMetadata relationship = createOneToMany.OneToManyRelationship;
                if (relationship.ReferencedAttribute != PrimaryIdAttribute(relationship.ReferencedEntity))
                    throw new InvalidOperationException("The referenced attribute of " + relationship.SchemaName + " must be the primary key of " + relationship.ReferencedEntity + ".");
                AddAttribute(relationship.ReferencingEntity, createOneToMany.Lookup);
                return new CreateOneToManyResponse();
            }
            throw new NotSupportedException(request.RequestName + " is not supported by the stand-in.");
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate is not supported by the stand-in.");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate is not supported by the stand-in.");
        }

        private string PrimaryIdAttribute(string entityName)
        {
            string attributeName;
            return primaryIdAttributes.TryGetValue(entityName, out attributeName) ? attributeName : entityName + "id";
        }

        private Guid IdOf(Entity entity)
        {
            if (entity.Id != Guid.Empty) return entity.Id;
            object held;
            if (!entity.Attributes.TryGetValue(PrimaryIdAttribute(entity.LogicalName), out held)) return Guid.Empty;
            if (!(held is Guid)) throw new InvalidCastException("The primary key of " + entity.LogicalName + " must be a Guid.");
            return (Guid)held;
        }

        private Dictionary<Guid, Entity> Table(string entityName)
        {
            if (!tables.ContainsKey(entityName)) tables[entityName] = new Dictionary<Guid, Entity>();
            return tables[entityName];
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record;
            if (!Table(entityName).TryGetValue(id, out record))
                throw new InvalidOperationException(entityName + " with id " + id + " does not exist.");
            return record;
        }

        private Entity Project(Entity record, ColumnSet columnSet)
        {
            string idName = PrimaryIdAttribute(record.LogicalName);
            Entity copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
            {
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == idName)
                    copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        private List<AttributeMetadata> AttributesOf(string entityName)
        {
            if (!attributes.ContainsKey(entityName))
                throw new InvalidOperationException("Could not find an entity with name " + entityName + ".");
            return attributes[entityName];
        }

        private void AddAttribute(string entityName, AttributeMetadata attribute)
        {
            if (attribute.LogicalName == null) attribute.LogicalName = attribute.SchemaName.ToLowerInvariant();
            // A second attribute with the same name is simply added; the server refuses it.
            AttributesOf(entityName).Add(attribute);
        }

        private static bool Holds(Entity record, ConditionExpression condition)
        {
            if (!record.Attributes.Contains(condition.AttributeName)) return false;
            bool equal = string.Equals(Text(record[condition.AttributeName]), Text(condition.Values[0]), StringComparison.OrdinalIgnoreCase);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal: return equal;
                case ConditionOperator.NotEqual: return !equal;
                default: throw new NotSupportedException("Condition operator " + condition.Operator + " is not supported by the stand-in.");
            }
        }

        /// <summary>
        /// The value that a condition compares: a reference by its id, an option by its number,
        /// a Guid in any text form by its value.
        /// </summary>
        private static string Text(object value)
        {
            Guid guid;
            if (value is EntityReference) return ((EntityReference)value).Id.ToString();
            if (value is OptionSetValue) return ((OptionSetValue)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is string && Guid.TryParse((string)value, out guid)) return guid.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object SortKey(object value)
        {
            if (value is EntityReference) return ((EntityReference)value).Id;
            if (value is OptionSetValue) return ((OptionSetValue)value).Value;
            return value;
        }

        private static int CompareByOrders(Entity a, Entity b, DataCollection<OrderExpression> orders)
        {
            foreach (OrderExpression order in orders)
            {
                object left = a.Contains(order.AttributeName) ? SortKey(a[order.AttributeName]) : null;
                object right = b.Contains(order.AttributeName) ? SortKey(b[order.AttributeName]) : null;
                int result = left == null || right == null ? (left == null ? 0 : 1) - (right == null ? 0 : 1)
                    : left.GetType() == right.GetType() && left is IComparable ? ((IComparable)left).CompareTo(right)
                    : string.Compare(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
                if (result != 0) return order.OrderType == OrderType.Descending ? -result : result;
            }
            return 0;
        }

        /// <summary>
        /// Turns FetchXML into the same query: the entity, its attributes, filter conditions eq
        /// and ne, order and top.
        /// </summary>
        private static QueryExpression ToQuery(FetchExpression fetch)
        {
            // Link-entities, nested or OR filters, count, page and all-attributes are not read
            // here, unlike on the server.
            XElement root = XElement.Parse(fetch.Query);
            XElement entity = root.Element("entity");
            QueryExpression query = new QueryExpression((string)entity.Attribute("name"));
            query.ColumnSet = new ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            query.TopCount = (int?)root.Attribute("top");
            foreach (XElement condition in entity.Elements("filter").Elements("condition"))
            {
                string op = (string)condition.Attribute("operator");
                if (op != "eq" && op != "ne") throw new NotSupportedException("Fetch operator " + op + " is not supported by the stand-in.");
                query.Criteria.AddCondition((string)condition.Attribute("attribute"), op == "eq" ? ConditionOperator.Equal : ConditionOperator.NotEqual, (string)condition.Attribute("value"));
            }
            foreach (XElement order in entity.Elements("order"))
            {
                query.AddOrder((string)order.Attribute("attribute"), (string)order.Attribute("descending") == "true" ? OrderType.Descending : OrderType.Ascending);
            }
            return query;
        }
    }
}
