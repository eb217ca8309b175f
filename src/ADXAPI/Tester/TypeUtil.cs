/*
 * Checks an object's runtime type by comparing its simple type name, so null always gives false
 * and only exact types match: a subclass of ArrayList is not an array. IsNumber accepts only
 * Double, so a boxed int 5 returns false.
 */
using System;
namespace ADXAPI
{
    public static class TypeUtil
    {

        public static bool IsArray(Object o)
        {
            if (o == null)
            {
                return false;
            }
            // Comparing Name ignores the namespace, so any type called ArrayList matches.
            return o.GetType().Name == "ArrayList";
        }

        public static bool IsHash(Object o)
        {
            if (o == null)
            {
                return false;
            }
            return o.GetType().Name == "Hashtable";
        }

        public static bool IsString(Object o)
        {
            if (o == null)
            {
                return false;
            }
            return o.GetType().Name == "String";
        }

        public static bool IsNumber(Object o)
        {
            if (o == null)
            {
                return false;
            }
            return o.GetType().Name == "Double";
        }

        public static bool IsBoolean(Object o)
        {
            if (o == null)
            {
                return false;
            }
            return o.GetType().Name == "Boolean";
        }
    }

}
