/*
 * Adds extension checks for whether a type is an enum or derives from Delegate.
 */
using System;
using System.Reflection;

namespace Telsalin.CoreBridge
{
    static class TypeExtensions
    {
	public static bool isEnum(this Type t)
	{
	    return t.IsEnum;
	}
	
	public static bool isDelegate(this Type t)
	{
	    return t.IsSubclassOf(typeof(Delegate));
	}
    }
}
