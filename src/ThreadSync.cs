/*
 * Runs one worker thread per interpreter thread map. The thread serves requests the interpreter
 * posts on that map: matching and invoking members, accessing properties and fields, enumerators,
 * ToString and stack sections. CreateNetThread builds the map and a ThreadSync, whose constructor
 * starts the thread in StartSync, which then enters Wait. Each pass of Wait blocks in map.Wait,
 * reads map.state, does the work and writes results into the request's argument block and
 * NET_FROM_APL post. It then calls map.Restart with the matching DONE state, which hands control
 * back.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Telsalin.CoreBridge.Exceptions;
using Telsalin.CoreBridge.SyncStructs;
using Telsalin.CoreBridge.MethodStructs;

namespace Telsalin.CoreBridge
{
    class ThreadSync
    {
	/// <summary>
	/// workspace_ and map_ are set once by the constructor before the thread starts, and are then
	/// read by StartSync on the worker thread.
	/// </summary>
	Workspace workspace_;
        ThreadMap map_;
	Thread thread_;

	/// <summary>
	/// Apartment state has to be chosen before Thread.Start, so the constructor reads this value
	/// before starting the thread.
	/// </summary>
	static readonly bool sta_=false;

	/// <summary>
	/// Serves one request per loop pass until SYNC_FINISHED, SYNC_DO_ENDTHREAD or
	/// SYNC_DONE_RUNMETHOD ends the loop. Only SYNC_DONE_RUNMETHOD assigns rslt, so every other
	/// exit returns null.
	/// </summary>
	internal static Object Wait(Workspace workspace,ThreadMap map)
	{
		bool done=false;
		Object rslt=null;

		while(!done)
		{
			map.Wait();
			SyncState state=map.state;
			switch(state)
			{
			case SyncState.SYNC_FINISHED:
				done = true;
				break;
			// On success the converted arguments, byref slots and chosen method are stored in the
			// argument block for a later SYNC_DO_CALLMETHOD request. On failure only the error
			// code is written back.
			case SyncState.SYNC_DO_FINDMETHODMATCH:
				{
					NET_FROM_APL post=map.from_apl;
					ExecuteMethodArgs args=new ExecuteMethodArgs(post.param_ptr);

					object[] iargs;
					ByRef[] byrefs;
					MethodBaseCache method;

					Error error =Methods.GetMatchAndArgs(workspace,args,out iargs,out byrefs,out method);
					args.error = (int)error;
					if(error==Error.ENONE)
					{
						args.iargs=iargs;
						args.method=method;
						args.byrefs=byrefs;
					}
					map.Restart(SyncState.SYNC_DONE_FINDMETHODMATCH);
					break;
				}
			case SyncState.SYNC_DO_CALLMETHOD:
				{	
					NET_FROM_APL post=map.from_apl;
					ExecuteMethodArgs args=new ExecuteMethodArgs(post.param_ptr);

					// The method, arguments and byrefs stored by the match step are read back here
					// through GCHANDLE.Destroy on the pointers in the argument block.
					MethodBaseCache method=(MethodBaseCache)GCHANDLE.Destroy(args.method_ptr);
					done=(map.state == SyncState.SYNC_THREAD_ABORTED);
					object[] iargs=(object[])Telsalin.CoreBridge.GCHANDLE.Destroy(args.iargs_ptr);
					ByRef[] byrefs=(ByRef[])Telsalin.CoreBridge.GCHANDLE.Destroy(args.byrefs_ptr);

					object irslt;
					// A nonzero baseref is passed to InvokeMatch as true.
					args.error=(int)Methods.InvokeMatch(workspace,method,
						args.id,iargs,byrefs,args.baseref!=0,out irslt); 
					args.irslt=irslt;

					post.done=1;
					post.err=args.error;

					// EEXCEPTION marks an exception thrown by the invoked member; the result then
					// holds that exception so it can be passed back instead of a value.
					if(post.err==(int)Error.EEXCEPTION)
						post.ex=(Exception)irslt; 

					map.Restart(SyncState.SYNC_DONE_CALLMETHOD);

				}
				break;
			// Base-constructor calls pass no byref slots and false for the base-reference flag.
			// Otherwise they report errors and exceptions the same way as SYNC_DO_CALLMETHOD.
			case SyncState.SYNC_DO_CALLBASECONSTRUCTOR:
				{	
					NET_FROM_APL post=map.from_apl;
					ExecuteMethodArgs args=new ExecuteMethodArgs(post.param_ptr);


					object[] iargs=(object[])Telsalin.CoreBridge.GCHANDLE.Destroy(args.iargs_ptr);
					MethodBaseCache method=(MethodBaseCache)GCHANDLE.Destroy(args.method_ptr);

					object irslt;
					args.error=(int)Methods.InvokeMatch(workspace,method,
						args.id,iargs,null,false,out irslt); 
					args.irslt=irslt;

					post.done=1;
					post.err=args.error;

					if(post.err==(int)Error.EEXCEPTION)
						post.ex=(Exception)irslt; 

					map.Restart(SyncState.SYNC_DONE_CALLBASECONSTRUCTOR);
				}
				break;
			// A retn of 0 means the interpreter function succeeded; its result at rslt_lp is
			// converted only when RsltType is not null. A nonzero retn gets its exception from
			// workspace.CheckErrors. The exception is thrown only after Restart(SYNC_FINISHED) and
			// one more map.Wait, so the other side is released and has answered before the error
			// leaves this thread.
			case SyncState.SYNC_DONE_RUNMETHOD:
				{
				    Exception exception=null;
				    int retn = map.retn;
				    if(retn==0)
				    {
					try
					{
						if(map.RsltType!=null)
						{
							LOCALP lp=new LOCALP(workspace,map.rslt_lp);
							rslt=Converters.ConvertToType(lp,map.RsltType);
						}
					}
					catch(Exception e)
					{
						exception=e;
					}
				    }
				    else
					exception = workspace.CheckErrors(map,map._fn);

				    map.Restart(SyncState.SYNC_FINISHED);
				    done= true;

				    map.Wait();
				    if(exception!=null)
					throw exception;
				}
				break;
			// The plain get-property request needs no work here and is only acknowledged.
			case SyncState.SYNC_DO_GETPROP:
				map.Restart(SyncState.SYNC_DONE_GETPROP);
				break;
			// Async get and set both go through InvokePropMatch. On EEXCEPTION, args.rslt holds
			// the thrown exception.
			case SyncState.SYNC_DO_ASYNCGETPROP:
			case SyncState.SYNC_DO_ASYNCSETPROP:
				{	
					NET_FROM_APL post=map.from_apl;
					MethodStructs.AccessPropertyArgs args=new 
						MethodStructs.AccessPropertyArgs(post.param_ptr);

					args.error =(int)Properties.InvokePropMatch(workspace,args);
					post.done=1;
					post.err=args.error;

					if(post.err==(int)Error.EEXCEPTION)
						post.ex=(Exception)args.rslt; 

					map.Restart(SyncState.SYNC_DONE_ASYNCGETPROP);
				}
				break;
			// Ends the loop after acknowledging, so StartSync returns and the worker thread
			// finishes.
			case SyncState.SYNC_DO_ENDTHREAD:
				done=true;
				map.Restart(SyncState.SYNC_DONE_ENDTHREAD);
				break;
			case SyncState.SYNC_DO_GETSTACK:
				{	
					NET_FROM_APL post=map.from_apl;
					MethodStructs.GetStackArgs args=new
						MethodStructs.GetStackArgs(post.param_ptr);

					post.err=Stack.GetNthStackSection(
						workspace,
						args.rslt(workspace),
						args.depth);
					map.Restart(SyncState.SYNC_DONE_GETSTACK);
				}
				break;
			// Collects all elements from the enumerator. The error code and the done flag are both
			// written to the post.
			case SyncState.SYNC_DO_ENUMERATORGETALL:
				{
					NET_FROM_APL post=map.from_apl;
					MethodStructs.AccessEnumeratorArgs args=new
						MethodStructs.AccessEnumeratorArgs(post.param_ptr);

					Error err;
					args.rslt = Telsalin.CoreBridge.Enumerators.GetAll(workspace,args.enumerator,out err);
					post.err=(int)err;
					post.done=1;
					map.Restart(SyncState.SYNC_DONE_ENUMERATORGETALL);
					break;
				}
			case SyncState.SYNC_DO_ENUMERATORCREATE:
				{
					NET_FROM_APL post=map.from_apl;
					MethodStructs.AccessEnumeratorArgs args=new
						MethodStructs.AccessEnumeratorArgs(post.param_ptr);

					args.rslt = Telsalin.CoreBridge.Enumerators.Create(workspace,args.enumerable_ptr);
					map.Restart(SyncState.SYNC_DONE_ENUMERATORCREATE);
					break;
				}
			case SyncState.SYNC_DO_GETFIELD:
				{
					NET_FROM_APL post=map.from_apl;
					MethodStructs.AccessFieldArgs args=new
						MethodStructs.AccessFieldArgs(post.param_ptr);

					LOCALP value=args.value(workspace);
					post.err=(int)Telsalin.CoreBridge.Fields.GetField(workspace,args.obj,args.field,value);
					map.Restart(SyncState.SYNC_DONE_GETFIELD);
					break;
				}
			case SyncState.SYNC_DO_SETFIELD:
				{
					NET_FROM_APL post=map.from_apl;
					MethodStructs.AccessFieldArgs args=new
						MethodStructs.AccessFieldArgs(post.param_ptr);

					post.err=(int)Telsalin.CoreBridge.Fields.SetField(workspace,args.obj,args.field,args.value(workspace));
					map.Restart(SyncState.SYNC_DONE_SETFIELD);
					break;
				}
			case SyncState.SYNC_DO_TOSTRING:
				{
					NET_FROM_APL post=map.from_apl;
					MethodStructs.CallToStringArgs args=new
						MethodStructs.CallToStringArgs(post.param_ptr);

					post.err=(int)CoreBridge.doToString(workspace,args.obj,args.type,args.rslt(workspace));
					map.Restart(SyncState.SYNC_DONE_TOSTRING);
					break;
				}
			// The message names the unexpected state and the function, with "null" when map._fn is
			// null.
			default:
				throw new NotSupportedException(string.Format("Unexpected async state:{0} calling function \"{1}\"",map.state,map._fn ?? "null"));
			// SYNC_REMOVE does nothing, and the loop goes back to map.Wait.
			case SyncState.SYNC_REMOVE:
				break;
			}
			
		}
		return rslt;

	}
        /// <summary>
        /// On Windows the worker thread is single-threaded apartment by default; setting
        /// TELSALIN_DOTNET_STA to exactly "0" turns that off. Other platforms never use STA.
        /// </summary>
        static ThreadSync()
	{
	    if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
	    {
		sta_=true;
		string check= Environment.GetEnvironmentVariable("TELSALIN_DOTNET_STA");
		if(check!=null && string.Compare(check,"0")==0)
		    sta_=false;
	    }
	    else
		sta_=false;
	}

	/// <summary>
	/// Thread entry point. The thunks are stored on the map before any request is served. A
	/// ThreadAbortException is swallowed; any other exception is rethrown on the worker thread.
	/// </summary>
	void StartSync()
	{
		map_.thunks=CoreBridge.GetThunks();
		Exception exception = null;
		try
		{
			Wait(workspace_,map_);
		}
		catch(Exception e)
		{
			exception=e;
		}	
		if(exception!=null && !(exception is ThreadAbortException))
		    throw exception;
	}

        /// <summary>
        /// The thread is named with the map's APL_tid, for example "TelsalinSyncThread:APL_tid=7"
        /// for a tid of 7.
        /// </summary>
        private ThreadSync(Workspace workspace,ThreadMap map)
        {
		workspace_=workspace;
		map_=map;

		thread_ =new Thread(new ThreadStart(StartSync));

		if(sta_)
		    thread_.SetApartmentState(ApartmentState.STA);

		thread_.Name=string.Format("TelsalinSyncThread:APL_tid={0:G}",map.APL_tid);
		thread_.Start();			
	}

	/// <summary>
	/// Any thread state other than exactly Stopped or Aborted counts as running.
	/// </summary>
	private bool Running(Thread thread_)
	{
	    ThreadState state=thread_.ThreadState;
	    return ((state != ThreadState.Stopped) && (state != ThreadState.Aborted));
	}

	private void ReleaseMap(bool del)
	{
	}

	/// <summary>
	/// Gives true when the map already shows SYNC_DONE_ENDTHREAD. Otherwise it gives true only if
	/// the worker thread is no longer running. ReleaseMap is called on both paths.
	/// </summary>
	private bool Abort(bool del) // 1 if aborted
	{
	    bool rslt;
	    if(map_.state == Telsalin.CoreBridge.SyncStructs.SyncState.SYNC_DONE_ENDTHREAD)
	    {
		rslt=true;
		ReleaseMap(del);
	    }
	    else
	    {
		ReleaseMap(del);
		rslt = !Running(thread_);
	    }
	    return rslt;
	}

	/// <summary>
	/// Wraps the interpreter's map, builds its worker thread and stores the thread on the map; any exception is
	/// turned into an Error for the caller instead of propagating.
	/// </summary>
	internal static Error CreateNetThread(Workspace workspace, IntPtr vp)
	{
	    Error err=Error.ENONE;
	    try
	    {
		var map=new ThreadMap(workspace,vp,null);
		var thread=new ThreadSync(workspace,map);
		// The map keeps the reference to its ThreadSync, which has no other stored owner here.
		map.threads_netobject=thread;
	    }
	    catch(Exception exception)
	    {
		err=Exceptions.Utils.ReturnException(workspace,exception);
	    }
	    return err;	
	}

    }
}
