// Stand-in for the VallaLio.Seed framework (not to be had): the error a broken business rule raises.
using System;

namespace VallaLio.Seed.NLayer.ExceptionHandling
{
    public class BusinessRulesException : Exception
    {
        public BusinessRulesException(string message) : base(message)
        {}
    }
}
