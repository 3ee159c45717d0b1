/*
 * Copy maps each original to its copy by reference and records each copy before filling it, so
 * shared references stay shared and cycles end. Arrays are cloned and then refilled element by
 * element; other objects are built without a constructor and filled field by field, walking up the
 * base types.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CECommon
{
    /// <summary>
    /// Deep copy of an object graph, field by field as serialization would copy it: shared and
    /// cyclic references stay shared, [NonSerialized] fields are left empty, immutable values
    /// (strings, types, delegates) are taken over.
    /// </summary>
    public static class ObjectCopier
    {
        public static T Clone<T>(T source)
        {
            return (T)Copy(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        private static object Copy(object source, Dictionary<object, object> copies)
        {
            if (source == null)
            {
                return null;
            }
            var type = source.GetType();
            // Other value types, such as custom structs, fall through and are copied field by
            // field from their boxed form.
            if (type.IsPrimitive || type.IsEnum || source is string or decimal or DateTime or DateTimeOffset or TimeSpan or Guid or Uri
                or Type or Delegate or MemberInfo or Pointer)
            {
                return source;
            }
            if (copies.TryGetValue(source, out var done))
            {
                return done;
            }
            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                copies[source] = arrayCopy;
                if (!type.GetElementType().IsPrimitive)
                {
                    var index = new int[array.Rank];
                    for (long i = 0; i < array.LongLength; i++)
                    {
                        // The flat index i becomes one index per dimension, with the last
                        // dimension changing fastest. For a 2x3 array, i = 4 gives 4 % 3 = 1 with
                        // rest 1, then 1 % 2 = 1, so the element is [1,1]; each index is then
                        // shifted by that dimension's lower bound.
                        long rest = i;
                        for (int d = array.Rank - 1; d >= 0; d--)
                        {
                            int length = array.GetLength(d);
                            index[d] = (int)(rest % length) + array.GetLowerBound(d);
                            rest /= length;
                        }
                        arrayCopy.SetValue(Copy(array.GetValue(index), copies), index);
                    }
                }
                return arrayCopy;
            }
            // No constructor or field initializer runs here, so every field of the copy comes from
            // the source or keeps its default.
            var copy = RuntimeHelpers.GetUninitializedObject(type);
            copies[source] = copy;
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        field.SetValue(copy, Copy(field.GetValue(source), copies));
                    }
                }
            }
            return copy;
        }
    }
}
