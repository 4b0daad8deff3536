/*
 * Turns a .NET object's public properties into a tree of PropertyDescription nodes for the editor,
 * and writes edited nodes back onto an object. GetTypePropertyDescriptions walks a type's
 * properties and hands each one to ResolveProperty, which sorts it into a PossibleTypes kind.
 * Class-typed properties recurse into GetTypePropertyDescriptions one level deeper. IList<>
 * properties go through ResolveListProperty and TryResolveListAndAddToCollection, which add one
 * template per element type for SaveToList to clone per element.
 * SetObjectValuesWithPropertyDescription is the reverse path and matches descriptions to
 * properties by name. Reading with writeValue true can change the source, because null class-typed
 * properties are filled with new instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using VisualPropertyEditor.Abstractions.Enums;

namespace VisualPropertyEditor.Abstractions.Classes
{
    internal static class PropertyHelper
    {

        /// <summary>
        /// Builds the description of one property. When writeValue is true, the current value is
        /// read from src into the matching Value field; when it is false, only the shape is
        /// described. depth becomes NestDepth, is passed unchanged to lists and is raised by one
        /// for class-typed properties.
        /// </summary>
        internal static PropertyDescription ResolveProperty(PropertyInfo prop, object src, bool writeValue, int depth, int maxDepth)
        {

            PropertyDescription propertyDescription = new PropertyDescription() { PropertyName = prop.Name, NestDepth = depth, PropertyType = prop.PropertyType };

            var attrs = prop.GetCustomAttributes(typeof(DataMemberAttribute), false);
            var isDataMember = attrs != null && attrs.Length != 0;
            propertyDescription.IsDataMember = isDataMember;

            // GetSetMethod() with no argument only finds a public setter, so a property with a
            // private or internal setter counts as having none.
            propertyDescription.HasSetter = prop.GetSetMethod() != null;

            var jsonIgnoreAttrs = prop.GetCustomAttributes(typeof(JsonIgnoreAttribute), false);
            var obsoleteAttrs = prop.GetCustomAttributes(typeof(ObsoleteAttribute), false);
            if ((jsonIgnoreAttrs != null && jsonIgnoreAttrs.Length != 0) ||
                (obsoleteAttrs != null && obsoleteAttrs.Length != 0))
            {
                propertyDescription.ShouldBeIgnored = true;
            }

            // Read-only and ignored properties stop here as Unknown, with no description text or
            // value read, and GetTypePropertyDescriptions then puts them in its failed list.
            if (!propertyDescription.HasSetter || propertyDescription.ShouldBeIgnored)
            {
                propertyDescription.GeneralProperty = PossibleTypes.Unknown;
                return propertyDescription;
            }

            DescriptionAttribute[] attrs2 = (DescriptionAttribute[])prop.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attrs2 != null && attrs2.Length != 0)
            {
                propertyDescription.Description = attrs2[0].Description;
            }

            // Enum is tested before the numeric check because Type.GetTypeCode gives an enum its
            // underlying integer code, so an enum would otherwise pass as numeric.
            if (prop.PropertyType.IsEnum)
            {
                //enum
                propertyDescription.GeneralProperty = PossibleTypes.Enum;
                propertyDescription.AvailableEnumValues = Enum.GetValues(prop.PropertyType);
                if (writeValue)
                {
                    // With no source object, the first declared enum value is shown as the
                    // default.
                    propertyDescription.ValueAsEnum = src == null ? propertyDescription.AvailableEnumValues.GetValue(0) : prop.GetValue(src);
                }
            }
            else if (CheckIfPropertyIsNumeric(prop.PropertyType))
            {
                //numeric


                propertyDescription.GeneralProperty = PossibleTypes.Numeric;
                if (writeValue)
                {
                    // Only non-nullable numeric types reach this branch, since
                    // CheckIfPropertyIsNumeric returns false for Nullable<T>, so the value read
                    // here is a boxed number and not null.
                    propertyDescription.NumericValueAsString = src == null ? propertyDescription.NumericValueAsString = "0" : prop.GetValue(src).ToString();
                }
            }
            else if (prop.PropertyType == typeof(string))
            {
                //string

                propertyDescription.GeneralProperty = PossibleTypes.String;
                if (writeValue)
                {
                    propertyDescription.ValueAsString = prop.GetValue(src) == null ? "" : prop.GetValue(src).ToString();
                }
            }
            else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
            {
                //bool

                propertyDescription.GeneralProperty = PossibleTypes.Bool;
                if (writeValue)
                {
                    // Both bool and bool? land here; a null bool? is shown as false.
                    propertyDescription.ValueAsBool = prop.GetValue(src) == null ? false : (bool)prop.GetValue(src);
                }
            }
            else if (prop.PropertyType.IsGenericType && ResolveListProperty(prop, src, depth) is PropertyDescription listDescription)
            {
                // Only IList<> types come back non-null from ResolveListProperty. Any other
                // generic type, such as a Dictionary or a Nullable<T>, falls through to the class
                // test or to Unknown. The list node is built separately, so only IsDataMember is
                // copied onto it and no Description is set.
                listDescription.IsDataMember = isDataMember;

                return listDescription;
            }
            else if (prop.PropertyType.IsClass)
            {
                //class

                var localDepth = depth + 1;
                // A class-typed property becomes a nested node whose children are the inner type's
                // properties, resolved one level deeper.
                propertyDescription.GeneralProperty = PossibleTypes.Class;
                propertyDescription.InnerPropertyDescriptions = new ObservableCollection<PropertyDescription>();

                if (writeValue)
                {
                    if (prop.GetValue(src) == null)
                    {
                        // A null member is replaced with a new instance that is written back into
                        // src, so describing an object changes it. Activator.CreateInstance needs
                        // a public parameterless constructor and throws otherwise, and
                        // GetTypePropertyDescriptions records that as a failed property.
                        prop.SetValue(src, Activator.CreateInstance(prop.PropertyType));
                    }
                }

                var innerTypePropertyDes =
                    GetTypePropertyDescriptions(prop.PropertyType, writeValue ? prop.GetValue(src) : null,
                        writeValue, localDepth, maxDepth);

                // Only the inner type's accepted properties are copied; its failed list and
                // Success flag are dropped, so a nested failure does not show at this level.
                foreach (var innerDescription in innerTypePropertyDes.AvailableProperties)
                {
                    propertyDescription.InnerPropertyDescriptions.Add(innerDescription);
                }
            }
            else
            {
                //unknown
                propertyDescription.GeneralProperty = PossibleTypes.Unknown;
            }
            return propertyDescription;
        }

        /// <summary>
        /// Describes a list object itself, not a property that holds one, as a single List node
        /// named "List". Its element type is the list type's first generic argument, so src must be
        /// a non-null generic IEnumerable. SetObjectValuesWithPropertyDescription reads this node
        /// as the first description when it writes back onto a List&lt;&gt;.
        /// </summary>
        internal static PropertyDescription ResolveListObjectAsProperty(object src)
        {
            var listPropDes = new PropertyDescription()
            {
                PropertyName = "List",
                GeneralProperty = PossibleTypes.List,
                PropertyType = src.GetType()
            };
            listPropDes.InnerPropertyDescriptions = new ObservableCollection<PropertyDescription>();
            listPropDes.ListItems = new ObservableCollection<PropertyDescription>();
            listPropDes.GeneralProperty = PossibleTypes.List;
            TryResolveListAndAddToCollection(src.GetType().GetGenericArguments().First(), listPropDes, src as IEnumerable);
            return listPropDes;
        }

        /// <summary>
        /// Only an attribute on the type itself counts (inherit is false), so a type that only
        /// inherits [DataContract] is treated as a plain class.
        /// </summary>
        private static bool CheckIfIsDataContract(Type testObject)
        {
            var attrs = testObject.GetCustomAttributes(typeof(DataContractAttribute), false);
            if (attrs != null && attrs.Length != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Describes every public property of type, reading values from src when writeValue is
        /// true. Each property lands either in AvailableProperties or in FailedProperties, with a
        /// line added to FailureReason. Success turns false only when resolving a property throws,
        /// so a successful result can still list rejected properties.
        /// </summary>
        internal static PropertyResolutionResult GetTypePropertyDescriptions(Type type, object src, bool writeValue, int depth = 0, int maxDepth = 20)
        {
            var propRes = new PropertyResolutionResult();
            var typeIsDataContract = CheckIfIsDataContract(type);
            var collection = new ObservableCollection<PropertyDescription>();
            var failedProps = new List<PropertyDescription>();
            // Nesting stops once depth reaches maxDepth. With the default of 20 and a start at 0,
            // a chain of class properties is described down to depth 19, and the node at depth 20
            // is empty. FailedProperties stays null on this path.
            if (depth >= maxDepth)
            {
                //Max depth reached
                propRes.AvailableProperties = collection;
                propRes.Success = false;
                propRes.FailureReason = "Max reccursion depth reached";
                return propRes;
            }
            var sb = new System.Text.StringBuilder();
            var properties = type.GetProperties().ToList();
            bool success = true;
            foreach (var prop in properties)
            {
                try
                {
                    var propertyDescription = PropertyHelper.ResolveProperty(prop, src, writeValue, depth, maxDepth);

                    // A property is accepted only if it resolved to a known kind, is a data member
                    // or belongs to a type without [DataContract], is not ignored and has a public
                    // setter. For example, on a [DataContract] type, a settable string property
                    // without [DataMember] is rejected without affecting Success.
                    if (propertyDescription.GeneralProperty != PossibleTypes.Unknown)
                    {
                        if (propertyDescription.IsDataMember || !typeIsDataContract)
                        {
                            if (!propertyDescription.ShouldBeIgnored)
                            {
                                if (propertyDescription.HasSetter)
                                {
                                    collection.Add(propertyDescription);

                                    continue;
                                }
                            }
                        }
                    }

                    failedProps.Add(propertyDescription);
                    sb.AppendLine($"Unresolved property: {propertyDescription.PropertyName}, {propertyDescription.GeneralProperty}, Should be ignored: {propertyDescription.ShouldBeIgnored}, Has setter:{propertyDescription.HasSetter}");
                    continue;
                }
                catch (Exception e)
                {
                    // An exception from one property, such as one from its getter or from a nested
                    // list over its depth limit, is recorded, and the loop goes on with the next
                    // property.
                    failedProps.Add(new PropertyDescription { PropertyName = prop.Name, Description = e.Message, GeneralProperty = PossibleTypes.Unknown });
                    success = false;
                    sb.AppendLine($"Unresolved property {prop.Name}. Exception: {e.Message}");
                }
            }

            propRes.AvailableProperties = collection;
            propRes.FailedProperties = failedProps;
            propRes.Success = success;
            propRes.FailureReason = sb.ToString();
            return propRes;
        }

        /// <summary>
        /// Returns a List node only for generic types that implement both ICollection&lt;&gt; and
        /// IList&lt;&gt;, such as List&lt;T&gt; or ObservableCollection&lt;T&gt;. Any other type
        /// gives null, so ResolveProperty can try its class branch. Without a source object, the
        /// node gets a template but no items.
        /// </summary>
        internal static PropertyDescription ResolveListProperty(PropertyInfo prop, object src, int depth)
        {
            PropertyDescription propertyDescription = new PropertyDescription()
            {
                PropertyName = prop.Name,
                NestDepth = depth,
                PropertyType = prop.PropertyType
            };
            propertyDescription.HasSetter = prop.GetSetMethod() != null;
            if (prop.PropertyType.IsGenericType)
            {
                if (prop.PropertyType.GetInterfaces()
                    .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)))
                {
                    if (prop.PropertyType.GetInterfaces()
                        .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>)))
                    {
                        //list
                        propertyDescription.InnerPropertyDescriptions = new ObservableCollection<PropertyDescription>();
                        propertyDescription.ListItems = new ObservableCollection<PropertyDescription>();
                        propertyDescription.GeneralProperty = PossibleTypes.List;
                        IEnumerable readSrcList = null;
                        if (src != null)
                        {
                            readSrcList = (IEnumerable)prop.GetValue(src);
                        }
                        // The element type is the property type's first generic argument. maxDepth
                        // is not passed on, so list nesting is checked against the default of 20.
                        TryResolveListAndAddToCollection(prop.PropertyType.GenericTypeArguments.First(), propertyDescription, readSrcList, depth);
                        return propertyDescription;
                    }
                }
            }
            else
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Records the element kind in ListProperty and adds one template description to
        /// InnerPropertyDescriptions, which SaveToList clones once per element of listSrc. An
        /// element type that matches no branch, such as a struct other than a number, leaves
        /// ListProperty unset, adds no template and reads no elements.
        /// </summary>
        internal static void TryResolveListAndAddToCollection(Type listType, PropertyDescription listPropDes, IEnumerable listSrc = null, int depth = 0, int maxDepth = 20, object src = null)
        {
            if (depth > maxDepth)
            {
                // When this is reached through ResolveProperty, GetTypePropertyDescriptions
                // catches the exception and turns the property into a failed entry.
                throw new Exception("Too many inner Object/Lists");
            }

            if (listType.IsEnum)
            {
                // enum
                listPropDes.ListProperty = PossibleTypes.Enum;
                listPropDes.InnerPropertyDescriptions.Add(new PropertyDescription()
                {
                    PropertyName = listType.Name,
                    NestDepth = listPropDes.NestDepth,
                    PropertyType = listType,
                    GeneralProperty = PossibleTypes.Enum,
                    AvailableEnumValues = Enum.GetValues(listType),
                });
                SaveToList(listSrc, listPropDes, depth);
                return;
            }
            if (CheckIfPropertyIsNumeric(listType))
            {
                //numeric
                listPropDes.ListProperty = PossibleTypes.Numeric;
                listPropDes.InnerPropertyDescriptions.Add(new PropertyDescription()
                {
                    PropertyName = listType.Name,
                    NestDepth = listPropDes.NestDepth,
                    PropertyType = listType,
                    GeneralProperty = PossibleTypes.Numeric
                });
                SaveToList(listSrc, listPropDes, depth);
                return;
            }
            if (listType == typeof(string))
            {
                //string
                listPropDes.ListProperty = PossibleTypes.String;
                listPropDes.InnerPropertyDescriptions.Add(new PropertyDescription()
                {
                    PropertyName = listType.Name,
                    NestDepth = listPropDes.NestDepth,
                    PropertyType = listType,
                    GeneralProperty = PossibleTypes.String
                });
                SaveToList(listSrc, listPropDes, depth);
                return;
            }
            // Only plain bool matches here; a List<bool?> element type falls through every branch.
            if (listType == typeof(bool))
            {
                //bool
                listPropDes.ListProperty = PossibleTypes.Bool;
                listPropDes.InnerPropertyDescriptions.Add(new PropertyDescription()
                {
                    PropertyName = listType.Name,
                    NestDepth = listPropDes.NestDepth,
                    PropertyType = listType,
                    GeneralProperty = PossibleTypes.Bool
                });
                SaveToList(listSrc, listPropDes, depth);
                return;
            }
            if (listType.IsClass)
            {
                //Object
                listPropDes.ListProperty = PossibleTypes.Class;
                // A class element type gets a template one level deeper, whose children describe
                // the element type's properties without values; each element's own values are
                // added in SaveToList.
                listPropDes.ListObjectType = listType;
                var innerDepth = depth + 1;
                var innerDes = new PropertyDescription()
                {
                    PropertyType = listType,
                    PropertyName = listType.Name,
                    NestDepth = innerDepth,
                    GeneralProperty = PossibleTypes.Class,
                    InnerPropertyDescriptions = new ObservableCollection<PropertyDescription>()
                };

                listPropDes.InnerPropertyDescriptions.Add(innerDes);
                // maxDepth is left at its default here, so the element type is checked against a
                // limit of 20 whatever the caller's limit was.
                var innerPropRes = GetTypePropertyDescriptions(listType, null, false, innerDepth);
                var availColl = innerDes.InnerPropertyDescriptions;
                foreach (var item in innerPropRes.AvailableProperties)
                {
                    availColl.Add(item);
                }
                SaveToList(listSrc, listPropDes, depth);
                return;
            }
        }

        /// <summary>
        /// Fills ListItems from listSrc with one clone of the first template per element, then
        /// stores the element's value in the field that matches ListProperty. A null listSrc leaves
        /// ListItems empty. The template must already be in InnerPropertyDescriptions, because
        /// First() throws on an empty collection.
        /// </summary>
        internal static void SaveToList(IEnumerable listSrc, PropertyDescription listPropDes, int depth)
        {
            if (listSrc != null)
            {
                foreach (var item in listSrc)
                {
                    listPropDes.ListItems.Add((PropertyDescription)listPropDes.InnerPropertyDescriptions.First().Clone(false));
                    switch (listPropDes.ListProperty)
                    {
                        case PossibleTypes.String:
                            listPropDes.ListItems.Last().ValueAsString = item.ToString();
                            break;
                        case PossibleTypes.Numeric:
                            listPropDes.ListItems.Last().NumericValueAsString = item.ToString();
                            break;
                        case PossibleTypes.Bool:
                            listPropDes.ListItems.Last().ValueAsBool = (bool)item;
                            break;
                        case PossibleTypes.Enum:
                            listPropDes.ListItems.Last().ValueAsEnum = item;
                            break;
                        case PossibleTypes.Class:
                            // A class element is resolved with values from its runtime type at the
                            // list's own depth. An element of a derived type therefore shows the
                            // derived type's properties, and PropertyType is updated to match.
                            listPropDes.ListItems.Last().InnerPropertyDescriptions =
                                GetTypePropertyDescriptions(item.GetType(), item, true, depth).AvailableProperties;
                            listPropDes.ListItems.Last().PropertyType = item.GetType();
                            break;
                    }
                    // Each item keeps a reference to its sibling collection and to its position in
                    // it; the third element gets ListItemIndex 2.
                    listPropDes.ListItems.Last().parentListItems = listPropDes.ListItems;
                    listPropDes.ListItems.Last().ListItemIndex = listPropDes.ListItems.Count - 1;
                }
            }
        }

        /// <summary>
        /// Treats the eleven integral and floating-point type codes as numeric. Null, char, bool,
        /// string, DateTime and Nullable&lt;T&gt; (whose code is Object) all give false. An enum
        /// reports its underlying integer code and so gives true, which is why callers test IsEnum
        /// first.
        /// </summary>
        internal static bool CheckIfPropertyIsNumeric(Type propType)
        {
            if (propType == null)
            {
                return false;
            }
            TypeCode typeCode = Type.GetTypeCode(propType);


            switch (typeCode)
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                case TypeCode.Object:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Copies the description's ObjectList into a new array typed to the element type, so it
        /// can be passed to a List&lt;T&gt; or collection constructor. Numeric entries are parsed
        /// from their text into listType; other entries are stored as they are, and Array.SetValue
        /// throws if one cannot be assigned to listType. Both callers run SaveGUIListDataToList on
        /// the description first.
        /// </summary>
        internal static Array GetValuesFromTypeAndDescription(Type listType, PropertyDescription propertyDescription)
        {
            Array list = Array.CreateInstance(listType, propertyDescription.ObjectList.Count());
            if (propertyDescription.ListProperty == PossibleTypes.Numeric)
            {
                for (var i = 0; i < list.Length; i++)
                {
                    list.SetValue(NumericParser.StringToNumericTypeValue(listType, propertyDescription.ObjectList[i].ToString()), i);
                }
            }
            else
            {
                for (var i = 0; i < list.Length; i++)
                {
                    list.SetValue(propertyDescription.ObjectList[i], i);

                }
            }
            return list;
        }

        /// <summary>
        /// Writes edited descriptions back onto src and returns the object to use afterwards. For a
        /// List&lt;&gt; src, a new List&lt;T&gt; is built from the first description and returned,
        /// leaving the passed list unchanged, so callers must use the return value. For any other
        /// object, properties are set in place and src itself is returned.
        /// </summary>
        internal static object SetObjectValuesWithPropertyDescription(object src, ObservableCollection<PropertyDescription> propertyDescriptions)
        {
            if (src.GetType().IsGenericType && src.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                propertyDescriptions.First().SaveGUIListDataToList();
                var listType = src.GetType().GetGenericArguments().First();
                Array list = GetValuesFromTypeAndDescription(listType, propertyDescriptions.First());
                src = Activator.CreateInstance(typeof(List<>).MakeGenericType(listType), new object[] { list });

                return src;
            }



            foreach (PropertyInfo prop in src.GetType().GetProperties().ToList())
            {
                // Descriptions are matched to properties by name. A property with no description,
                // or with an Unknown one, keeps its current value.
                var desc = propertyDescriptions.Where(descp => descp.PropertyName == prop.Name).FirstOrDefault();
                if (desc == null)
                {
                    continue;
                }
                if (desc.GeneralProperty == PossibleTypes.Unknown)
                {
                    continue;
                }
                else if (desc.GeneralProperty == PossibleTypes.Enum)
                {
                    prop.SetValue(src, desc.ValueAsEnum);
                }
                else if (desc.GeneralProperty == PossibleTypes.String)
                {
                    prop.SetValue(src, desc.ValueAsString);
                }
                else if (desc.GeneralProperty == PossibleTypes.Bool)
                {
                    prop.SetValue(src, desc.ValueAsBool);
                }
                else if (desc.GeneralProperty == PossibleTypes.Numeric)
                {
                    // Numbers travel as text and are parsed into the property's own type on the
                    // way back.
                    prop.SetValue(src, NumericParser.StringToNumericTypeValue(prop.PropertyType, desc.NumericValueAsString));
                }
                else if (desc.GeneralProperty == PossibleTypes.List)
                {
                    // The list is rebuilt from the description's items and assigned as a new
                    // collection, replacing the property's previous collection object. A list
                    // whose element kind was never set is left untouched.
                    desc.SaveGUIListDataToList();
                    var listType = prop.PropertyType.GetGenericArguments().First();
                    if (desc.ListProperty == PossibleTypes.String || desc.ListProperty == PossibleTypes.Bool ||
                        desc.ListProperty == PossibleTypes.Numeric || desc.ListProperty == PossibleTypes.Enum || desc.ListProperty == PossibleTypes.Class)
                    {
                        Array list = GetValuesFromTypeAndDescription(listType, desc);
                        // A List is written unless the property's type cannot hold one; then that
                        // collection type is built from the items.
                        var listClass = prop.PropertyType.IsAssignableFrom(typeof(List<>).MakeGenericType(listType)) ? typeof(List<>).MakeGenericType(listType) : prop.PropertyType;
                        prop.SetValue(src, Activator.CreateInstance(listClass, new object[] { list }));

                    }

                }
                else if (desc.GeneralProperty == PossibleTypes.Class)
                {
                    // A null class member is first filled with a new instance; then its own
                    // properties are written recursively, in place.
                    if (prop.GetValue(src) == null)
                    {
                        prop.SetValue(src, Activator.CreateInstance(prop.PropertyType));
                    }
                    SetObjectValuesWithPropertyDescription(prop.GetValue(src), desc.InnerPropertyDescriptions);
                }
            }

            return src;
        }
    }

    /// <summary>
    /// Outcome of describing a type: accepted descriptions, rejected ones, and a text log of each
    /// rejection or exception. FailedProperties is null when the depth limit stopped resolution.
    /// </summary>
    internal class PropertyResolutionResult
    {
        public bool Success { get; set; }
        public ObservableCollection<PropertyDescription> AvailableProperties { get; set; }
        public List<PropertyDescription> FailedProperties { get; set; }
        public string FailureReason { get; set; }
    }
}
