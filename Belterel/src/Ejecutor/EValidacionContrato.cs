/*
 * Exception raised when a request lacks any of the contract's required input fields.
 */
using System;
namespace Belterel
{
    public class EValidacionContrato : Exception
    {
        public EValidacionContrato( string msg ) : base(msg)
        {
        }
    }
}
