/*
 * Converts between .NET tuples and interpreter arrays: a tuple corresponds to a rank-1 vector of
 * pointers with one item per public field. Each item is converted by Converters, using an index
 * path with the item's position put in front.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Telsalin.CoreBridge.ExportStructs;

namespace Telsalin.CoreBridge
{
    static class TupleExtensions
    {

	/// <summary>
	/// True for any type that implements ITuple.
	/// </summary>
	public static bool isTuple(this Type t)
	{
		return typeof(ITuple).IsAssignableFrom(t);
    }
    }
    internal class TupleConverter : WorkspaceConverter<Object>
    {
	internal override Type ConvertedType()
	{
	    return typeof(Tuple);
	}
        /// <summary>
        /// Always returns true, so the result is carried by match. match is TUPLE only if the
        /// vector's length equals the field count, its items are pointers and every field type can
        /// be converted. For example, index [3] becomes [i,3] for field i.
        /// </summary>
        internal override bool CanConvertToType(LOCALP args,int[] index,Type t,out WEIGHT match)
	{
	    POCKET pocket=args.get_p_at(index);
	    match=WEIGHT.NONE;
	    FieldInfo[] fields=t.GetFields();
	    int nfields=fields.Length;

	    if(pocket.rank==1 && (int)pocket.bound==nfields && pocket.eltype==ELTYPE.APLPNTR)
	    {
		int[] new_index=new int[1+index.Length];
		Array.Copy(index,0,new_index,1,index.Length);

		for(int i=0;i<nfields;++i)
		{
		   new_index[0]=i;
		   var res=Converters.CanConvertToType(args,new_index,fields[i].FieldType);
		   if(WEIGHT.NONE==res)
		   {
		       match=WEIGHT.NONE;
		       break;
		   }
		   else
		       match=WEIGHT.TUPLE;                   
		}
	    }

	    return true;
	}

	/// <summary>
	/// Creates the tuple with Activator.CreateInstance, then sets each public field from the item
	/// at the same position.
	/// </summary>
	internal override bool ConvertToType(LOCALP args,int[] index,Type t,out object obj)
	{
	    var fields=t.GetFields();
	    int nfields=fields.Length;
	    obj=Activator.CreateInstance(t);
	    int len=index.Length;
	    int[] new_index=new int[1+len];
	    Array.Copy(index,0,new_index,1,len);

	    for(int i=0;i<nfields;++i)
	    {
		new_index[0]=i;
		var val=Converters.ConvertToType(args,new_index,fields[i].FieldType);
		fields[i].SetValue(obj,val);
	    }
	    return true;
	}
	/// <summary>
	/// Copies the items through the ITuple indexer into an object array and writes that array with
	/// ObjectConverter.ConvertArray. An empty tuple fails the assertion.
	/// </summary>
	internal override void ConvertToPocket(LOCALP args,int [] index,Type t,object tuple)
	{
	    ITuple itup=(ITuple)tuple;
	    int count=itup.Length;
	    Object[] array=new object[count];
	    for(int i=0;i<count;++i)
		array[i] = itup[i];
	    Assert.IsTrue(()=> {return count!=0;});
	    ObjectConverter.ConvertArray(args,index,null,array);
	}

   }
}
