/*
 * Base of the objects the server publishes over .NET Remoting. Each published object decides its
 * own lease by overriding InitializeLifetimeService (null: it lives as long as the server).
 */
using System;

namespace VideoOS.Central.ServerAPI
{
	public abstract class MarshalByRefObjectLifeTime : MarshalByRefObject
	{
	}
}
