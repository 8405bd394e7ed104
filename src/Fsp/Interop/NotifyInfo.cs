/*
 * One change notification: the affected name, what happened to it, and its change category.
 */
using System;

namespace Fsp.Interop
{
    public struct NotifyInfo
    {
        public string FileName;
        public NotifyAction Action;
        public NotifyFilter Filter;
    }
}
