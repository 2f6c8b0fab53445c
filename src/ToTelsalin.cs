/*
 * Calls into an interpreter workspace from .NET. ToTelsalin holds an Interpreter and the class
 * index returned by LoadWorkspace, and forwards calls to workspace_.SyncCall with that index.
 * ToTelsalinInstance pairs an instance index from interpreter.CreateInstance with its class index,
 * so the SyncCall overloads can target that instance. Load, RunExe and the assembly-based
 * constructor build the interpreter, call Load on the assembly and then LoadWorkspace, in that
 * order. Static and instance fields can be set from XML-serialized initial values stored in an
 * attribute.
 */
using System;
using System.Reflection;
using Telsalin.CoreBridge.ExportStructs;

namespace Telsalin.CoreBridge
{

    /// <summary>
    /// Registers the target object with the interpreter at construction. idx_ is the instance index
    /// that SyncCall later passes as the call target.
    /// </summary>
    public class ToTelsalinInstance
    {
        internal int idx_;
        internal int idx_class_;

	Interpreter interpreter_;

        internal ToTelsalinInstance(Interpreter interpreter,object target,int idx_class)
        {
	    interpreter_=interpreter;
	    idx_class_=idx_class;
	    idx_=interpreter.CreateInstance(idx_class,target);
	}
    }


    public class ToTelsalin
    {
        internal Interpreter interpreter_ {get;set;}
	private int idx_class_; 
	/// <summary>
	/// weaks_ is null unless passed in. Call passes weaks_ != null as its last SyncCall argument,
	/// and the finalizer destroys weaks_ when it is set.
	/// </summary>
	private WeakReferences weaks_;
	private bool debug_;
        
	~ToTelsalin() 
	{
            weaks_?.Destroy(interpreter_.sdyalog_);
        }

        internal ToTelsalin(Interpreter interpreter,System.IntPtr ptrs,int idx_class,bool debug,WeakReferences weaks)
        {
                idx_class_=idx_class;
                weaks_=weaks;
                debug_=debug;
                interpreter_=interpreter;
        }
        public ToTelsalin(IntPtr sdyalog,IntPtr ptrs,int idx_class,bool debug,WeakReferences weaks):this(new Interpreter(sdyalog),ptrs,idx_class,debug,weaks)
        {
        }
        public ToTelsalin(Interpreter interpreter):this(interpreter,IntPtr.Zero,1,false,null)
        {
        }
	        /// <summary>
	        /// Reuses a given interpreter. Otherwise it initializes the bridge and locates the
	        /// interpreter from the type's assembly. It points APLKEYS and APLTRANS at files beside
	        /// that assembly, so an assembly in /app gives /app/aplkeys and /app/apltrans.
	        /// </summary>
	        public ToTelsalin(string assName,string wsName,bool debug,Type type,string cctor,string init,Interpreter interpreter)
	{
	if(interpreter!=null)
	    interpreter_=interpreter;
	else
	{
	    string basedir=System.IO.Path.GetDirectoryName(type.Assembly.Location);
	    CoreBridge.InitCoreBridge();
	    interpreter_=new Interpreter
	    {
		DllPath=Interpreter.FindInterpreter(type.Assembly),
	    };

	    interpreter_. AddSetting("APLKEYS",System.IO.Path.Combine(basedir,"aplkeys"));       
	    interpreter_. AddSetting("APLTRANS",System.IO.Path.Combine(basedir,"apltrans"));       
	}

	interpreter_.Load(type.Assembly);
        idx_class_=interpreter_.LoadWorkspace(type.Assembly,
	    type,
	    ISOLATION.ISOLATION_PROCESS);
	weaks_=null;
	debug_=debug;
    }
    public int RunLX(string[] args)
    {
	return interpreter_.workspace_.RunLX(args);
    }

    /// <summary>
    /// target is an instance index, and the class index is this object's own.
    /// </summary>
    public object Call(	string Name, 
			string PropName,
			int target,
		        int nargs,
			object args,
			Type RsltType,
			bool disposed)
    {
	return interpreter_.workspace_.SyncCall(target,
		idx_class_,
		Name,
		PropName,
		nargs,
		args,
		RsltType,
		weaks_!=null);
    }

    /// <summary>
    /// nargs is the array length, or 0 when args is null.
    /// </summary>
    public object SyncCall(	ToTelsalinInstance inst,
			    object obj, 
			    string fn,
			    string prop_name,
			    object[] args,
			    Type RsltType)
    {
	return interpreter_.workspace_.SyncCall(inst.idx_,
		inst.idx_class_,
		fn,
		prop_name,
		args!=null?args.Length:0,
		args,
		RsltType,
		false);
    }
    /// <summary>
    /// A single non-null argument counts as one argument, and null counts as none.
    /// </summary>
    public object SyncCall(	ToTelsalinInstance inst,
			    object obj, 
			    string fn,
			    string prop_name,
			    object args,
			    Type RsltType)
    {
	return interpreter_.workspace_.SyncCall(inst.idx_,
		inst.idx_class_,
		fn,
		prop_name,
		args!=null?1:0,
		args,
		RsltType,
		false);
    }
    /// <summary>
    /// Configures a single-threaded interpreter that neither deletes on unload nor unloads when
    /// empty. The returned object has no weak-reference set and debug off.
    /// </summary>
    static ToTelsalin Load(Type type,ISOLATION isolation) 
    {
	CoreBridge.InitCoreBridge();
	string basedir=System.IO.Path.GetDirectoryName(type.Assembly.Location);
	Interpreter interpreter=new Interpreter();
	interpreter.SingleThreaded=true;
	interpreter.DllPath=Interpreter.FindInterpreter(type.Assembly);
	interpreter.DeleteOnUnload=false;
	interpreter.UnloadWhenEmpty=false;

	interpreter. AddSetting("APLKEYS",System.IO.Path.Combine(basedir,"aplkeys"));       
	interpreter. AddSetting("APLTRANS",System.IO.Path.Combine(basedir,"apltrans")); 

	interpreter.Load(type.Assembly);


        int idx_class=interpreter.LoadWorkspace(type.Assembly,type,isolation);
	return new ToTelsalin(interpreter,IntPtr.Zero,idx_class,false,null);
    }

    public static ToTelsalin Load(Type type){return Load(type,ISOLATION.ISOLATION_PROCESS);}

    /// <summary>
    /// Removes an instance from the interpreter and returns the disposed value it was given.
    /// </summary>
    public bool InstanceDispose(int idx,bool disposing,bool disposed)
    {
	interpreter_.InternalRemoveInstance();
	return disposed;
    }

    public ToTelsalinInstance CreateInstance(object target)
    {
	return new ToTelsalinInstance(interpreter_,target,idx_class_);
    }
    /// <summary>
    /// Same as CreateInstance, but only the new instance index is returned.
    /// </summary>
    public int InstanceCreate(object target,string init)
    {
	var instance=new ToTelsalinInstance(interpreter_,target,idx_class_);
	return instance.idx_;
    }
    
    /// <summary>
    /// Searches public and non-public fields declared on t itself, using the static or instance
    /// flag chosen by the caller. A value is set only when exactly one InitialFieldValueAttribute
    /// is found. It is deserialized with an XmlSerializer for the attribute's _type from its
    /// _bytes. Any exception, such as a missing field or bad data, is caught and leaves the field
    /// unchanged.
    /// </summary>
    void InitializeField(object obj,Type t,string fname,BindingFlags flags)
    {
	Type init=typeof(Telsalin.CoreBridge.Export.InitialFieldValueAttribute);
	
	BindingFlags mysearch=BindingFlags.Public | BindingFlags.NonPublic |flags | BindingFlags.DeclaredOnly;
	var f=t.GetField(fname,mysearch);
	try

	{
	    object[] attrs=f.GetCustomAttributes(init,true);
	    if(attrs.Length==1)
	    {
		Telsalin.CoreBridge.Export.InitialFieldValueAttribute ifva=(Telsalin.CoreBridge.Export.InitialFieldValueAttribute)attrs[0];

		System.Xml.Serialization.XmlSerializer serializer=new
		    System.Xml.Serialization.XmlSerializer(ifva._type);

		System.IO.MemoryStream buffer= new System.IO.MemoryStream(ifva._bytes);
		var value=serializer.Deserialize(buffer);
		f.SetValue(obj,value);
	    }


	}
	
	catch(Exception)
	{
	}
    
    }
    public void InitializeSharedField(Type t,string fname)
    {
	InitializeField(null,t,fname,BindingFlags.Static);
    }

    public void InitializeInstanceField(object obj,Type t,string fname)
    {
	InitializeField(obj,t,fname,BindingFlags.Instance);
    }

	/// <summary>
	/// Runs the workspace as an executable with ISOLATION_ASEXE and returns RunLX's result. The
	/// assembly's local code base is prepended to the arguments, so ["a","b"] becomes
	/// [codebase,"a","b"].
	/// </summary>
	public static int RunExe(Type type,string[] args,int flags)
	{
		CoreBridge.InitCoreBridge();

		Interpreter interpreter=new Interpreter();
		interpreter.Flags=(EngineFlags)flags;
		interpreter.AutoOff=true;

		interpreter.SingleThreaded=true;
		interpreter.Load(type.Assembly);

		int idx_class=interpreter.LoadWorkspace(type.Assembly,type,ISOLATION.ISOLATION_ASEXE);

		ToTelsalin telsalin=new ToTelsalin(interpreter,IntPtr.Zero,0,false,null);
		var argsList=new System.Collections.Generic.List<string>(args);
		argsList.Insert(0,(AssemblyExtensions.LocalCodeBase(type.Assembly)));

		return telsalin.RunLX(argsList.ToArray());


	}
    }
}
