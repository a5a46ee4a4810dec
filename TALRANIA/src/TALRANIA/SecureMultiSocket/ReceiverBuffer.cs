using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace TALRANIA.SecureMultiSocket {
    /// <summary>
    /// Class that implements the buffers
    ///  for AppSocket universe.
    /// </summary>
    /// <remarks>
    /// The circular double buffers implemented in this
    ///  module guard their pointers with a lock.
    /// </remarks>
    internal class ReceiverBuffer {
        const int MAX   = 4096;
        public const int BUFFCAP = 1024;
        List<byte[]> buffer;
        int [] bufferCount;
        int tailPointer = 0;        // Enqueue, Thread A.
        int headPointer = 0;        // Dequeue, Thead B.

        public ReceiverBuffer() {
            buffer=new List<byte[]>(MAX);
            bufferCount = new int[MAX];
            for (int i = 0; i < MAX; i++) {
                buffer.Add(new byte[BUFFCAP]);
            }
            tailPointer = 0;
            headPointer = 0;
        }
        // this one's for you if you don't wanna check.
        public bool HasData() {
            if (headPointer == tailPointer)
                return false;
            else
                return true;
        }  
        // B only.
        public byte[] HeadBuffer {
            get {
                byte[] theResult = null;
                lock (buffer) {
                    theResult = buffer[headPointer];
                }
                return theResult;
            }
        }
        // B only.
        public int HeadCounter {
            get {
                return bufferCount[headPointer];
            }
            set {
               bufferCount[headPointer] = value;
            }
        }
        // B only
        public bool NextHead() {
            int tobeHead = 0, tobeTail = 0;
            lock(buffer) { 
                tobeHead = headPointer;
                tobeTail = tailPointer;
            }
            if (((tobeHead+1) % MAX) == tobeTail)
                return false;
            else {
                this.headPointer++;
                if (this.headPointer >= MAX) this.headPointer = 0;      // Wrap around
                return true;
            }
        }

        // A only
        public byte[] TailBuffer {
            get {
                byte[] theResult = null;
                lock (buffer) {
                    theResult = buffer[tailPointer];
                }
                return theResult;
            }
        }
        // A only
        public int TailCounter {
            get {
                return bufferCount[tailPointer];
            }
            set {
                bufferCount[tailPointer] = value;
            }
        }

        // A only
        // True if has available to proceed, false if can't.
        // A thread only.
        public bool NextTail() {
            int tobeHead = 0, tobeTail = 0;
            lock(buffer) { 
                tobeHead = headPointer;
                tobeTail = tailPointer;
            }
            if (((tobeTail+1) % MAX) ==  tobeHead)
                return false;
            else {
                this.tailPointer++;
                if (this.tailPointer >= MAX) this.tailPointer = 0;      // Wrap around.
                return true;
            }
        }
    }
}
