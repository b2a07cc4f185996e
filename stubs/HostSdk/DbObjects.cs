// Stand-in for the host program's record types (IR.Integriti.DbObjects): plain records with custom fields.
using System.Collections.Generic;
using System;
using IR.Integration.Util;
using IR.Integriti.DbObjects.CustomFieldDescriptors;
using IR.Util;

namespace IR.Integriti.DbObjects.CustomFieldDescriptors
{
    public enum FieldType { Text }
}

namespace IR.Integriti.DbObjects
{
    public static class TranslationExtensions
    {
        /// <summary>The host's translation tables are not rebuilt: the text comes back as given.</summary>
        public static string Translate(this string text) { return text; }
    }

    public class Entity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, object> CustomFields { get; } = new Dictionary<string, object>();

        public object GetCustomFieldValue(string name)
        {
            return CustomFields.TryGetValue(name, out var value) ? value : null;
        }

        public UserPermission CreateUserPermission(object schedule) { return new UserPermission { Entity = this }; }
    }

    public class PersonExtended
    {
        private readonly Entity owner;

        public PersonExtended(Entity owner) { this.owner = owner; }

        public void SetValue(string name, object value, FieldType type) { owner.CustomFields[name] = value; }
    }

    public class User : Entity
    {
        public User() { PersonExtended = new PersonExtended(this); }

        public PersonExtended PersonExtended { get; }
        public string FirstName { get; set; }
        public string SecondName { get; set; }
        public string Description { get; set; }
        public DateTimeOffset? DateStart { get; set; }
        public DateTimeOffset? DateEnd { get; set; }
        public Site Site { get; set; }
        public PermissionGroup PermissionGroup { get; set; }
        public List<UserPermission> UserPermissions { get; } = new List<UserPermission>();
        public List<Card> Cards { get; } = new List<Card>();
    }

    public class Card : Entity
    {
        public string EncodedCardData { get; set; }

        /// <summary>The card data bytes, held as their hex text in EncodedCardData.</summary>
        public byte[] CardData
        {
            get { return StreamConversion.Convert(EncodedCardData ?? "", CardDataFormat.Hexadecimal); }
            set { EncodedCardData = StreamConversion.ToHexString(value); }
        }

        public string CardNumber { get; set; }
        public CardTemplate CardTemplate { get; set; }
        public Site Site { get; set; }
    }

    public class PermissionGroup : Entity { }

    public class UserPermission
    {
        public Entity Entity { get; set; }
    }

    public class Site : Entity { }

    public class CardTemplate : Entity { }
}
