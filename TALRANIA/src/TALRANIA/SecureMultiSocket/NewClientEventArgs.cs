using System;

namespace TALRANIA.SecureMultiSocket
{
	/// <summary>
	/// Event Handler argument
	/// </summary>
   //  New socket CONNECTED condition event
   public class NewClientEventArgs : EventArgs
   {
      /// <summary>
      /// Carries the newly connected socket. A handler may replace it through the Client setter.
      /// </summary>
      private ISocket _Client;

   //  read-write property for user interface object
      public ISocket Client {
         get {return _Client;}
         set {_Client = value;}
      }

      public NewClientEventArgs(ISocket socket)
      {
         this.Client = socket;
      }
   
	}
}
