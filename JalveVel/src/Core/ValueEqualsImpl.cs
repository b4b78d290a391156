/*
 * Reflection helpers for value semantics: field-by-field equality, a hash code, and in-place
 * cloning of fields that implement ICloneable.
 */
using System.Reflection;

namespace JalveVel.Core
{
    internal class ValueEqualsImpl
    {
        internal static bool EqualsImpl(object obj1, object obj2)
        {
            // A null first argument is never equal, even to null; a null second argument with a
            // non-null first is not equal.
            if (obj1 == null) return false;
            else
            {
                Type objectType = obj1.GetType();
                // The runtime types must match exactly, so an instance of a derived class never
                // equals an instance of its base class.
                if (obj2 == null || obj2.GetType() != objectType) return false;

                // With these flags, GetFields returns the runtime type's public and non-public
                // instance fields, but not private fields declared on its base types, so those
                // take no part in the comparison.
                FieldInfo[] fields = objectType.GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
                {
                    object? value1 = fields[fieldIndex].GetValue(obj1);
                    object? value2 = fields[fieldIndex].GetValue(obj2);

                    if (value1 == null)
                    {
                        if (value2 != null) return false;
                    }
                    else if (!value1.Equals(value2)) return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Combines the FieldInfo objects themselves, not the field values, so every instance of a
        /// given type gets the same hash; equal objects therefore always hash alike, and null gives
        /// 0.
        /// </summary>
        internal static int GetHashCodeImpl(object obj1)
        {
            int hashCode = 0;
            if (obj1 != null)
            {
                Type objectType = obj1.GetType();
                FieldInfo[] fields = objectType.GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
                {
                    if (fields[fieldIndex] != null)
                    {
                        hashCode ^= fields[fieldIndex].GetHashCode();
                    }
                }
            }
            return hashCode;
        }

        /// <summary>
        /// Changes obj in place: each field value that implements ICloneable is replaced by its
        /// Clone() result, and the same obj is returned. A null obj throws.
        /// </summary>
        internal static object CloneCloneableFields(object obj)
        {
            Type objectType = obj.GetType();
            FieldInfo[] fields = objectType.GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
            {
                object? field = fields[fieldIndex].GetValue(obj);
                if (field is ICloneable cloneableField)
                {
                    object clone = cloneableField.Clone();
                    fields[fieldIndex].SetValue(obj, clone);
                }
            }
            return obj;
        }
    }
}
