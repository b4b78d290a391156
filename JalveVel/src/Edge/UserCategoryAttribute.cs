/*
 * Marks any kind of target with one category string. It may be applied once per target, and
 * derived types do not inherit it.
 */
using System;

namespace JalveVel.Edge 
{
    [AttributeUsage(AttributeTargets.All,Inherited=false,AllowMultiple=false)]
    public class UserCategoryAttribute : Attribute 
    {
        public UserCategoryAttribute(string category) 
        {
            cat = category;
        }

        public string Category 
        {
            get {return cat;}
            set {cat = value;}
        }
        protected string cat;
    }
}
