/*
 * Deep-copies flow-document blocks by reflection. DeepClone recurses through the object graph.
 * Styles and resource dictionaries become null, value types, cursors and XmlLanguage are shared,
 * and ICloneable objects clone themselves. Anything else is rebuilt with its parameterless
 * constructor, gets its local dependency-property values, and then has its remaining readable CLR
 * properties cloned, either through a setter or, for read-only lists, by adding cloned elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;

namespace Evnelor.Translator.WPF
{
    public static class CloneHelper
    {
        public static Block Clone<T>(this T block) where T : Block
        {
            var clone = (T) DeepClone(block);
            return clone;
        }

        //Class Deep Cloner
        private static object DeepClone(object obj)
        {
            if (obj == null)
                return null;

            // Both are returned as null, so a writable CLR property holding one is left null on
            // the copy.
            if (obj.GetType() == typeof(ResourceDictionary) || obj.GetType() == typeof(Style))
                return null;

            if (obj.GetType().IsValueType || obj.GetType() == typeof(Cursor))
                return obj;

            if (obj.GetType().Equals(typeof(XmlLanguage)))
                return obj;

            var clonable = obj as ICloneable;
            if (clonable != null)
                return clonable.Clone();

            Type objType = obj.GetType();
            // Needs a public parameterless constructor, since Activator.CreateInstance throws for
            // types without one.
            object result = Activator.CreateInstance(objType);
            var processed = new HashSet<string>();

            var dOldObj = obj as DependencyObject;
            var dNewObj = result as DependencyObject;
            // Only locally set values are enumerated, so values from styles, inheritance or
            // defaults are not copied. These values are assigned by reference, not deep-cloned,
            // and read-only properties are skipped because SetValue rejects them.
            if (dOldObj != null && dNewObj != null)
            {
                var enumerator = dOldObj.GetLocalValueEnumerator();
                while (enumerator.MoveNext())
                {
                    var dObjProperty = enumerator.Current.Property;
                    if (!dObjProperty.ReadOnly)
                    {
                        dNewObj.SetValue(dObjProperty, dOldObj.GetValue(dObjProperty));
                        processed.Add(dObjProperty.Name);
                    }
                }
            }

            foreach (PropertyInfo objProperty in objType.GetProperties(BindingFlags.Public |
                                                                       BindingFlags.FlattenHierarchy |
                                                                       BindingFlags.Instance))
            {
                if (!objProperty.CanRead)
                    continue;

                if (processed.Contains(objProperty.Name))
                    continue;

                // A property backed by a dependency property but with no local value is skipped
                // too, so the copy keeps its default.
                if (IsDependencyProperty(dOldObj, objProperty))
                    continue;

                // Item is the name C# gives an indexer, which cannot be read with a null index
                // list.
                if (objProperty.Name == "Item")
                    continue;

                object objPropertyValue = objProperty.GetValue(obj, null);

                if (objProperty.CanWrite)
                {
                    objProperty.SetValue(result, DeepClone(objPropertyValue), null);
                }
                else
                {
                    //if the result property has no setter, we deep copy via collection add
                    if (objProperty.PropertyType.GetInterfaces().Contains(typeof(System.Collections.IList)))
                    {
                        var collection = objPropertyValue as System.Collections.IList;
                        var masterCollection = objProperty.GetValue(result, null) as System.Collections.IList;
                        if (collection != null && masterCollection != null)
                        {
                            foreach (object obj2 in collection)
                                masterCollection.Add(DeepClone(obj2));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Detects a dependency-backed CLR property by the WPF naming convention: a public static
        /// property, or a static readonly field, of type DependencyProperty named after it plus
        /// Property, including inherited ones. Always false when dobj is null, so every readable
        /// property of a plain object is cloned.
        /// </summary>
        private static bool IsDependencyProperty(DependencyObject dobj, PropertyInfo pi)
        {
            if (dobj != null)
            {
                PropertyInfo dpPropertyInfo = dobj.GetType().GetProperty(
                    pi.Name + "Property",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy
                    );
                if (dpPropertyInfo != null && dpPropertyInfo.PropertyType == typeof(DependencyProperty))
                    return true;

                System.Reflection.FieldInfo dpField = dobj.GetType().GetField(
                    pi.Name + "Property",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy
                    );
                if (dpField != null && dpField.FieldType == typeof(DependencyProperty) && dpField.IsInitOnly &&
                    dpField.IsStatic)
                    return true;
            }

            return false;
        }
    }
}
