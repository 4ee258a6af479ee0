/*
 * Carries errors whose message Form1's menu handlers show in a message box.
 */
using System;

namespace BrandingTool
{
    public class myCustomException : Exception
    {
        public myCustomException(string message) : base(message)
        {
        }
    }
}
