/*
 * Declares int-backed enums used across the bridge: ARG_TYPES and IS_MEMBER_TYPE are [Flags] sets
 * of single-bit values that combine with bitwise OR, while ELTYPE and Error list fixed numeric
 * codes.
 */
using Telsalin.APL;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Telsalin.CoreBridge
{
	[Flags]
	enum ARG_TYPES : int
	{
		IN = 0x1,
		OUT = 0x2,
		MODIFY = 0x4,
		OPTIONAL = 0x8,
		ALLOW_VOID = 0x10
	}

	public enum ELTYPE : int
	{
		NONE		= -1,
		APLNCHAR	= 0,
		APLBOOL		= 1,
		APLSINT		= 2,
		APLINTG		= 3,
		APLLONG		= 4,
		APLDOUB		= 5,
		APLPNTR		= 6,
		APLWCHAR8	= 7,
		APLWCHAR16	= 8,
		APLWCHAR32	= 9,
		APLCMPX		= 10,
		APLRATS		= 11,
		APLDECF_DPD = 12,
		APLQUAD		= 13,
		APLDECF_BID = 14,
		/// <summary>
		/// APLDECF shares the value 14 with APLDECF_BID, so the two names are interchangeable, and
		/// which name ToString returns for 14 is not fixed.
		/// </summary>
		APLDECF		= 14,
		NET_BYTE    = 101
	}

	public enum Error : int
	{
		ENONE = 0,
		EWSFULL = 1,
		ESYNTAX = 2,
		ELENGTH = 5,
		EDOMAIN = 11,
		ENONCE = 16,
		EEXCEPTION = 90,
		EXTERNCUTBACKERROR = 32774,
		EXTERNRESETERROR = 32775
	}

	[Flags]
	enum IS_MEMBER_TYPE : int
	{
		IS_MEMBER_BASE = 0x1,
		IS_MEMBER_NEWED = 0x2,
		IS_MEMBER_SERVER = 0x4,
		IS_MEMBER_INTERFACE = 0x8,
		IS_MEMBER_EXTENSION = 0x10
	}
}
