/*
 * Marks a field with the ParameterDirection for its MySQL parameter; the value is fixed by the
 * constructor and read through Direction.
 */
using System;
using System.Data;

namespace MiviRen
{
    [AttributeUsage(AttributeTargets.Field)]
    public class MySQLParamDirectionAttribute : Attribute
    {
        public MySQLParamDirectionAttribute(ParameterDirection dir)
        {
            Direction = dir;
        }

        public ParameterDirection Direction { get; private set; }
    }
}
