/*
 * Tests PropertyHelper's round trip. GetTypePropertyDescriptions splits a type's properties into
 * available and failed descriptions. The test edits these through their text, bool, enum,
 * list-item and nested setters, and SetObjectValuesWithPropertyDescription writes the edits back
 * into an object. The nested classes are the shapes under test.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using VisualPropertyEditor.Abstractions.Classes;
using VisualPropertyEditor.Abstractions.Enums;
using Xunit;

namespace Mint.Tests.VisualPropertyEditor
{
    public class PropertyEditorTests
    {
        /// <summary>
        /// A plain class, used both as a nested property and as a list item.
        /// </summary>
        public class Inner
        {
            public int Count { get; set; }
            public string Label { get; set; }
        }

        /// <summary>
        /// One editable property of each kind (number, bool, enum, string list, nested class), plus
        /// three that must fail: ignored, obsolete and getter-only.
        /// </summary>
        public class Settings
        {
            public double Gain { get; set; } = 1.5;
            public bool On { get; set; }
            public DayOfWeek Day { get; set; }
            public List<string> Tags { get; set; } = new List<string> { "a", "b" };
            public Inner Nested { get; set; }
            [JsonIgnore] public int Ignored { get; set; }
            [Obsolete] public int Old { get; set; }
            public int NoSetter => 3;
        }

        /// <summary>
        /// Lists its own type in Children, and holds Tags in an ObservableCollection rather than a
        /// List.
        /// </summary>
        public class Node
        {
            public string Name { get; set; }
            public List<Node> Children { get; set; } = new List<Node>();
            public ObservableCollection<string> Tags { get; set; } = new ObservableCollection<string> { "a" };
        }

        /// <summary>
        /// Under DataContract only the DataMember property is available; the other one fails.
        /// </summary>
        [DataContract]
        public class Contract
        {
            [DataMember] public int Kept { get; set; }
            public int NotAMember { get; set; }
        }

        [Fact]
        public void ResolvedValuesEditedAsTextAreWrittenBack()
        {
            var settings = new Settings();
            var result = PropertyHelper.GetTypePropertyDescriptions(typeof(Settings), settings, true);
            var d = result.AvailableProperties.ToDictionary(p => p.PropertyName);

            Assert.True(result.Success);
            // Available properties keep declaration order and leave out the three failing ones.
            Assert.Equal(new[] { "Gain", "On", "Day", "Tags", "Nested" }, d.Keys);
            // Numbers are shown as text in the current culture, so the expected text comes from
            // ToString, not a literal.
            Assert.Equal(1.5.ToString(), d["Gain"].NumericValueAsString);
            // Resolving fills the null Nested with an instance, which lets Count be edited and
            // written back.
            Assert.NotNull(settings.Nested);
            d["Gain"].NumericValueAsString = 2.25.ToString();
            d["On"].ValueAsBool = true;
            d["Day"].ValueAsEnum = DayOfWeek.Friday;
            // Edits the second tag, "b", to "z".
            d["Tags"].ListItems[1].ValueAsString = "z";
            d["Nested"].InnerPropertyDescriptions.First(p => p.PropertyName == "Count").NumericValueAsString = "7";
            PropertyHelper.SetObjectValuesWithPropertyDescription(settings, result.AvailableProperties);

            Assert.Equal(2.25, settings.Gain);
            Assert.True(settings.On);
            Assert.Equal(DayOfWeek.Friday, settings.Day);
            Assert.Equal(new[] { "a", "z" }, settings.Tags);
            Assert.Equal(7, settings.Nested.Count);
        }

        [Fact]
        public void SelfNestingListsResolveAndOtherListTypesAreWrittenBack()
        {
            var node = new Node { Children = { new Node { Name = "leaf" } } };
            var result = PropertyHelper.GetTypePropertyDescriptions(typeof(Node), node, true);
            // The one tag "a" becomes "b".
            result.AvailableProperties.Single(p => p.PropertyName == "Tags").ListItems[0].ValueAsString = "b";

            PropertyHelper.SetObjectValuesWithPropertyDescription(node, result.AvailableProperties);

            Assert.Equal(new[] { "b" }, node.Tags);
            // The unedited child list survives the write-back.
            Assert.Equal("leaf", node.Children.Single().Name);
        }

        [Fact]
        public void IgnoredObsoleteReadOnlyAndNonDataMemberPropertiesAreSkipped()
        {
            var plain = PropertyHelper.GetTypePropertyDescriptions(typeof(Settings), new Settings(), true);
            var contract = PropertyHelper.GetTypePropertyDescriptions(typeof(Contract), new Contract(), true);

            // Failed properties also keep declaration order.
            Assert.Equal(new[] { "Ignored", "Old", "NoSetter" }, plain.FailedProperties.Select(p => p.PropertyName));
            Assert.Equal("Kept", Assert.Single(contract.AvailableProperties).PropertyName);
            Assert.Equal("NotAMember", Assert.Single(contract.FailedProperties).PropertyName);
        }

        [Fact]
        public void BareListOfObjectsIsRebuiltFromItsEditedItems()
        {
            var list = new List<Inner> { new Inner { Count = 1, Label = "x" }, new Inner { Count = 2, Label = "y" } };
            var description = PropertyHelper.ResolveListObjectAsProperty(list);
            // A bare list of class items is described with ListProperty set to Class.
            Assert.Equal(PossibleTypes.Class, description.ListProperty);
            description.ListItems[1].InnerPropertyDescriptions.First(p => p.PropertyName == "Label").ValueAsString = "edited";
            // Edits the second item and then removes the first, so the single item left holds
            // Count 2 and Label "edited".
            description.ListItems.RemoveAt(0);

            var written = (List<Inner>)PropertyHelper.SetObjectValuesWithPropertyDescription(list, new System.Collections.ObjectModel.ObservableCollection<PropertyDescription> { description });

            var item = Assert.Single(written);
            Assert.Equal(2, item.Count);
            Assert.Equal("edited", item.Label);
            // The rebuilt list is a new one: the list passed in still has both items.
            Assert.Equal(2, list.Count);
        }
    }
}
