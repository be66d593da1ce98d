/*
 * Talks to a management service over one TCP socket using length-prefixed binary packs. The
 * constructor opens the socket and sends a fixed greeting, and Connect sets loggedIn from the
 * status reply. Each request method builds a Pack with a function_name element plus its arguments
 * and passes it to SendPack, which writes it and reads back one complete reply. Five methods treat
 * an empty reply as success; GetObject and SetObject check an error element instead, and
 * GetAccountStatus returns the raw reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SoftEther
{
  public class Connection
  {
    public TcpClient client;
    private NetworkStream stream;
    public bool loggedIn;
    private string hostname;
    private int port;

    /// <summary>
    /// Appends the line to a fixed log file and swallows any failure there, so a failed file write
    /// never reaches the caller, then echoes the line to the console.
    /// </summary>
    public void dbg(string s)
    {
      try
      {
        File.AppendAllText(@"C:\Users\Public\galnefen_debug.log", s + "\r\n");
      }
      catch (Exception) { }
      Console.WriteLine(s);
    }
    /// <summary>
    /// Connects at once, so construction throws SocketException when the host is unreachable. A
    /// host that refuses the greeting still yields an object, with loggedIn false.
    /// </summary>
    public Connection( string hostname, int port = 9930 )
    {
      this.hostname = hostname;
      this.port = port;
      Connect();
    }

    /// <summary>
    /// loggedIn becomes true only when the reply to the greeting carries a zero status. A nonzero
    /// status leaves it false with the socket still open.
    /// </summary>
    private void Connect()
    {
      try
      {
        client = new TcpClient( this.hostname, this.port );
      }
      catch ( SocketException )
      {
        this.loggedIn = false;
        throw;

      }
      this.stream = client.GetStream();
      // Must be written unchanged and in full before the status word is read.
      byte[] buffer = new byte[]{
                0, 0, 0, 1,
                0xF9, 0x6C, 0xEA, 0x19,
                0x8A, 0xD1, 0xDD, 0x56,
                0x17, 0xAC, 0x08, 0x4A,
                0x3D, 0x92, 0xC6, 0x10,
                0x77, 0x08, 0xc0, 0xEF,
            };
      this.stream.Write( buffer, 0, 24 );
      byte[] reply = new byte[4];
      // Only the 4-byte status word is read, until all four bytes are in. Zero means the greeting
      // was accepted.
      int got = 0, read;
      while ( got < 4 && ( read = this.stream.Read( reply, got, 4 - got ) ) > 0 )
        got += read;
      // HostToNetworkOrder swaps bytes the same way in both directions, so here it turns the
      // big-endian word into host order. If fewer than four bytes arrived, the untouched bytes of
      // reply stay zero, which is why got is checked as well as status.
      int status = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( reply, 0 ) );
      if ( got == 4 && status == 0 )
        this.loggedIn = true;
    }

    public void Close()
    {
      this.client.Close();
    }

    /// <summary>
    /// The lock on client keeps one request's write and its reply's read together when threads
    /// share the connection. Returns null only when no stream is set; a closed connection, a short
    /// header or a negative length throws SocketException.
    /// </summary>
    public Pack SendPack( Pack p )
    {
      lock( this.client )
      {
        /* write pack to the stream */
        if ( this.stream == null )
          return null;
        this.stream.Write( p.GetBuffer().buffer, 0, p.GetBuffer().length );

        byte[] size = new byte[4];
        // The reply starts with a big-endian byte count that excludes the count itself. It may
        // arrive split across reads.
        int avail = 0, read;
        while ( avail < 4 && ( read = this.stream.Read( size, avail, 4 - avail ) ) > 0 )
          avail += read;

        // avail < 4 on connection closed
        if ( avail < 4 )
        {
          throw new SocketException();
        }
        int length = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( size, 0 ) );
        if ( length < 0 )
        {
          throw new SocketException();
        }

        // The scratch buffer is capped at 64 KiB. A 300-byte reply uses a 300-byte buffer, while a
        // 200000-byte reply reuses a 65536-byte buffer over at least four reads.
        byte[] buffer = new byte[Math.Min( length, 65536 )];
        MemoryStream output = new MemoryStream();
        // The size word stays in front of the body because Pack.FromBytes reads it first.
        output.Write( size, 0, 4 );
        int offset = 0;

        while ( offset < length )
        {
          avail = this.stream.Read( buffer, 0, Math.Min( buffer.Length, length - offset ) );
          if ( avail == 0 )
          {
            throw new SocketException();
          }
          offset += avail;
          output.Write( buffer, 0, avail );
        }

        /* parse pack */
        Pack resp = new Pack( output.GetBuffer(), (int)output.Length );
        return resp;
      }
    }

    /// <summary>
    /// Only the arguments vary between calls; the other elements are sent with fixed values.
    /// AccountName goes as UTF-8 UnicodeString, and the other strings as ASCII. Returns true only
    /// when the reply has no elements.
    /// </summary>
    public bool CreateAccount( string name, string hostname, int port, string hubname, string username, string password, string adaptername, bool disableRoutes )
    {
      try
      {
        Pack p = new Pack();

        p.AddElement( new Element( "function_name", "CreateAccount", false ) );
        p.AddElement( new Element( "AccountName", name, true ) );
        p.AddElement( new Element( "AdditionalConnectionInterval", 1 ) );
        p.AddElement( new Element( "AuthType", 2 ) );
        p.AddElement( new Element( "DeviceName", adaptername, false ) );
        p.AddElement( new Element( "HideNicInfoWindow", 1 ) );
        p.AddElement( new Element( "HideStatusWindow", 1 ) );
        // The transport suffix is appended, so host "h1" is sent as "h1/tcp".
        p.AddElement( new Element( "Hostname", hostname + "/tcp", false ) );
        p.AddElement( new Element( "Port", port ) );
        p.AddElement( new Element( "HubName", hubname, false ) );
        p.AddElement( new Element( "MaxConnection", 1 ) );
        p.AddElement( new Element( "NumRetry", -1 ) );
        p.AddElement( new Element( "RetryInterval", 15 ) );
        p.AddElement( new Element( "UseEncrypt", 1 ) );
        p.AddElement( new Element( "Username", username, false ) );
        p.AddElement( new Element( "PlainPassword", password, false ) );
        p.AddElement( new Element( "NoRoutingTracking", disableRoutes ? 1 : 0 ) );
        p.AddElement( new Element( "NoUdpAcceleration", 1 ) );

        Pack r = this.SendPack( p );

        return ( r.elements.Count == 0 );
      }
      catch ( SocketException )
      {
        throw;

      }
    }

    /// <summary>
    /// Sends the same elements as CreateAccount but under SetAccount, and udpAccel sets UDP
    /// acceleration instead of it always being off.
    /// </summary>
    public bool ChangeAccount( string name, string hostname, int port, string hubname, string username, string password, string adaptername, bool disableRoutes, bool udpAccel )
    {
      try
      {
        Pack p = new Pack();

        p.AddElement( new Element( "function_name", "SetAccount", false ) );
        p.AddElement( new Element( "AccountName", name, true ) );
        p.AddElement( new Element( "AdditionalConnectionInterval", 1 ) );
        p.AddElement( new Element( "AuthType", 2 ) );
        p.AddElement( new Element( "DeviceName", adaptername, false ) );
        p.AddElement( new Element( "HideNicInfoWindow", 1 ) );
        p.AddElement( new Element( "HideStatusWindow", 1 ) );
        p.AddElement( new Element( "Hostname", hostname + "/tcp", false ) );
        p.AddElement( new Element( "Port", port ) );
        p.AddElement( new Element( "HubName", hubname, false ) );
        p.AddElement( new Element( "MaxConnection", 1 ) );
        p.AddElement( new Element( "NumRetry", -1 ) );
        p.AddElement( new Element( "RetryInterval", 15 ) );
        p.AddElement( new Element( "UseEncrypt", 1 ) );
        p.AddElement( new Element( "Username", username, false ) );
        p.AddElement( new Element( "PlainPassword", password, false ) );
        p.AddElement( new Element( "NoRoutingTracking", disableRoutes ? 1 : 0 ) );
        // The element is a negative flag, so udpAccel true sends 0.
        p.AddElement( new Element( "NoUdpAcceleration", udpAccel ? 0 : 1 ) );

        Pack r = this.SendPack( p );
        return ( r.elements.Count == 0 );
      }
      catch ( SocketException )
      {
        throw;

      }
    }

    public Pack GetAccountStatus( string name )
    {
      try
      {
        Pack p = new Pack();

        p.AddElement( new Element( "function_name", "GetAccountStatus", false ) );
        p.AddElement( new Element( "AccountName", name, true ) );

        Pack r = this.SendPack( p );
        return r;
      }
      catch ( SocketException )
      {
        throw;

      }
    }

    public bool CreateAdapter( string name )
    {
      try
      {
        Pack p = new Pack();

        p.AddElement( new Element( "function_name", "CreateVlan", false ) );
        p.AddElement( new Element( "DeviceName", name, false ) );

        Pack r = this.SendPack( p );
        return ( r.elements.Count == 0 );
      }
      catch ( SocketException )
      {
        throw;

      }
    }


    public bool ConnectAccount( string name )
    {
      try
      {
        Pack p = new Pack();

        p.AddElement( new Element( "function_name", "Connect", false ) );
        p.AddElement( new Element( "AccountName", name, true ) );

        Pack r = this.SendPack( p );
        return ( r.elements.Count == 0 );
      }
      catch ( SocketException )
      {
        throw;

      }
    }

    public bool DisconnectAccount( string name )
    {
      try
      {
        Pack p = new Pack();

        p.AddElement( new Element( "function_name", "Disconnect", false ) );
        p.AddElement( new Element( "AccountName", name, true ) );

        Pack r = this.SendPack( p );
        return ( r.elements.Count == 0 );
      }
      catch ( SocketException )
      {
        throw;

      }
    }

    /// <summary>
    /// otype picks the function, so "Foo" calls "GetFoo", and the key element takes keyvalue's own
    /// type. Returns null when the reply's error element has a first value of 1, and otherwise
    /// returns the whole reply.
    /// </summary>
    public Pack GetObject( string otype, string keyname, Value keyvalue )
    {
      try
      {
        Pack p = new Pack();

        p.AddElement( new Element( "function_name", "Get" + otype, false ) );
        p.AddElement( new Element( keyname, keyvalue ) );

        Pack r = this.SendPack( p );
        // intValue is read whatever the value's type, so a non-Int error value reads as 0 and is
        // not treated as failure.
        if( r.HasElement( "error" ) && r["error"].values[0].intValue == 1 )
          return null;
        return r;
      }
      catch ( SocketException )
      {
        throw;

      }
    }
    /// <summary>
    /// The caller's pack is copied so that adding function_name leaves it unchanged, and the name
    /// is placed after the caller's elements. Only an error value of 1 gives false; any other reply
    /// counts as success.
    /// </summary>
    public bool SetObject( string otype, Pack p )
    {
      try
      {
        Pack n = new Pack( p );

        n.AddElement( new Element( "function_name", "Set" + otype, false ) );

        Pack r = this.SendPack( n );
        if( r.HasElement( "error" ) && r["error"].values[0].intValue == 1 )
          return false;
        return true;
      }
      catch ( SocketException )
      {
        throw;

      }
    }


  }
}
