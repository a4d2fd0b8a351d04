/*
 * Reads a value from an object by a path of member names written together without separators, such
 * as "ItemsCount" for obj.Items.Count. Each call resolves one leading member and reads it, then
 * recurses on that value with the rest of the path. The declared type of the last member read
 * comes back through valueType. Inside a tuple reached through a property, that property's
 * TupleElementNamesAttribute maps element names to Item fields.
 */
namespace Telrovik.Utils
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public static class TupleUtils
    {
        public static object GetValue(object obj, string path)
        {
            return GetValue(obj, path, out Type valueType);
        }

        public static object GetValue(object obj, string path, out Type valueType)
        {
            return GetValue(obj, path, null, out valueType);
        }

        public static object GetValue(object obj, string path, string[] tupleNames, out Type valueType)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            Type type = obj.GetType();
            string newPath;
            string[] newTupleNames = null;
            // An exact match whose value is null is not taken here; the prefix search below meets
            // the same member again by its full name, leaves an empty rest and so still returns
            // null with the member's type.
            object res = type.GetProperty(path)?.GetValue(obj) ?? type.GetField(path)?.GetValue(obj);
            if (res != null)
            {
                newPath = string.Empty;
                valueType = type.GetProperty(path)?.PropertyType ?? type.GetField(path)?.FieldType;
            }
            else
            {
                MemberInfo part;
                if (tupleNames != null)
                {
                    // Example: names "Sum" and "Count" with path "Count" select Item2.
                    int index = Array.IndexOf(tupleNames, path);
                    if (index >= 0)
                    {
                        part = type.GetField($"Item{index + 1}");
                        newPath = string.Empty;
                    }
                    else
                    {
                        // The longest matching name wins, so with names "Sum" and "SumTotal" the
                        // path "SumTotalX" picks "SumTotal" and continues with "X". Unnamed elements
                        // have a null name and never match.
                        string item = tupleNames.Where(t => t != null && path.StartsWith(t)).OrderByDescending(p => p.Length).FirstOrDefault();
                        // If no name is a prefix, the index stays -1 and there is no Item0 field,
                        // so the ArgumentException below is raised.
                        index = item == null ? -1 : Array.IndexOf(tupleNames, item);
                        part = type.GetField($"Item{index + 1}");
                        newPath = path.Substring(item?.Length ?? 0);
                    }
                }
                else
                {
                    // Without tuple names the path is split on public property and field names,
                    // longest prefix first.
                    part = type.GetProperties().Cast<MemberInfo>().Concat(type.GetFields()).Where(p => path.StartsWith(p.Name)).OrderByDescending(p => p.Name.Length).FirstOrDefault();
                    newPath = path.Substring(part?.Name.Length ?? 0);
                }

                if (part is PropertyInfo propertyInfo)
                {
                    // Names are carried on only from a property; after a field the next step has
                    // none and splits on member names again.
                    newTupleNames = propertyInfo.GetMethod.ReturnParameter.GetCustomAttribute<TupleElementNamesAttribute>()?.TransformNames.ToArray();
                    res = propertyInfo.GetValue(obj);
                    valueType = propertyInfo.PropertyType;
                }
                else if (part is FieldInfo fieldInfo)
                {
                    res = fieldInfo.GetValue(obj);
                    valueType = fieldInfo.FieldType;
                }
                else
                {
                    throw new ArgumentException($"Der Pfad '{path}' benennt kein Element von {type}.", nameof(path));
                }
            }

            if (string.IsNullOrEmpty(newPath))
            {
                return res;
            }
            else
            {
                // The rest is resolved on the value just read, so a null value at this point
                // raises ArgumentNullException.
                return GetValue(res, newPath, newTupleNames, out valueType);
            }
        }
    }
}
