/*
 * Sweeps a list of IPv4 addresses with SNMP discovery requests over one UDP socket and blocks
 * until the sweep ends, returning the valid responses collected. Discover sends to the first
 * address itself. After that, each completed send's callback waits SendPause and sends to the next
 * address, so all sends form a single chain. A separate chain of receive callbacks re-arms itself
 * and adds valid responses to a shared list under a lock. When the send chain runs out of
 * addresses it sets SendingComplete; Discover then listens for ReceiveTimeout more and closes the
 * socket in its finally block. The static Factory decides which discoverer callers get and
 * defaults to this class.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Lextm.SharpSnmpLib;

namespace Agent.SnmpService.Manager.Discoverer
{
    public abstract class BlockingDiscoverer
    {
        private static BlockingDiscovererFactory _instance;

        /// <summary>
        /// Created lazily on first read when nothing was assigned; assigning null makes the next
        /// read create the default factory again.
        /// </summary>
        public static BlockingDiscovererFactory Factory
        {
            get { return _instance ?? (_instance = new BlockingAsyncDiscoverer.AsyncDiscovererFactory()); }
            set { _instance = value; }
        }

        public abstract List<SnmpDiscoveryResponse> Discover(IEnumerable<IPAddress> addresses, CancellationToken cancellation);
    }

    public class BlockingAsyncDiscoverer : BlockingDiscoverer
    {
        protected readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BlockingAsyncDiscoverer));

        protected readonly VersionCode Version;
        protected readonly OctetString Community;
        protected readonly int Port;
        protected System.Net.Sockets.UdpClient Socket;
        /// <summary>
        /// Stops overlapping Discover calls on one instance and keeps both callback chains alive
        /// until Discover's finally block clears it.
        /// </summary>
        protected volatile bool IsRunning;
        /// <summary>
        /// Set by the send chain, or by Discover when nothing could be sent; Discover polls it
        /// every 100 ms.
        /// </summary>
        protected volatile bool SendingComplete;
        protected CancellationToken Cancellation;
        protected TimeSpan SendPause;
        /// <summary>
        /// Discover takes the first address from this enumerator and SendCallback advances it, so
        /// only the single send chain may touch it.
        /// </summary>
        protected IEnumerator<IPAddress> Addresses;
        /// <summary>
        /// Resends left for the current address. With RetryCount 3, taking a new address sets it to
        /// 2, the next two callbacks resend that address at 1 and then 0, and the callback after
        /// that moves on. Each address the callback takes is therefore sent three times, or once
        /// with the default of 1.
        /// </summary>
        protected volatile int Retry;

        /// <summary>
        /// How long Discover keeps listening after the last send before it returns.
        /// </summary>
        protected TimeSpan ReceiveTimeout = TimeSpan.FromMilliseconds(2500);
        protected int RetryCount = 1;
        protected List<SnmpDiscoveryResponse> Discoveries;

        protected BlockingAsyncDiscoverer(
            VersionCode version, string community, int port, TimeSpan packetPause)
        {
            // A community string is required for every version except V3.
            if (version != VersionCode.V3 && community == null)
            {
                throw new ArgumentNullException("community");
            }

            Version = version;
            Community = new OctetString(community);
            Port = port;
            SendPause = packetPause;
        }

        private void SendCallback(IAsyncResult result)
        {
            // The request this send carried; only its IP is used, in the end-of-list log.
            var request = (SnmpDiscoveryRequest)result.AsyncState;
            if (result.IsCompleted)
            {
                // Loops only to retry after a failed BeginSend. A successful send returns, and the
                // next step happens in that send's own callback.
                while (!Cancellation.IsCancellationRequested && IsRunning)
                {
                    IPAddress address;
                    if (Retry == 0)
                    {
                        if (!Addresses.MoveNext())
                        {
                            Log.DebugFormat("End of writing {0} ", request.Ip);
                            SendingComplete = true;
                            return;
                        }
                        address = Addresses.Current;
                        Retry = RetryCount - 1;
                    }
                    else
                    {
                        address = Addresses.Current; //unchanged from last write
                        Retry--;
                    }

                    // This pause comes before every send made from the callback, so it sets the
                    // sending rate.
                    Thread.Sleep(SendPause);
                    var endPoint = new IPEndPoint(address, Port);
                    var newRequest = new SnmpDiscoveryRequest(endPoint, Version, Community);
                    try
                    {
                        Socket.BeginSend(newRequest.Bytes, newRequest.Bytes.Length,
                            endPoint, SendCallback, newRequest);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Sending error endpoint {0}, socket {1}, this {2}", endPoint.ToString(), Socket.GetHashCode(), GetHashCode());
                        Log.Error("Sending error", ex);
                        Thread.Sleep(200);
                        // A failed send counts as one of the address's sends. The next pass
                        // resends the same address only if retries remain; otherwise it takes the
                        // next address.
                        continue;
                    }
                    return;
                }
                // Reached after cancellation or once Discover has finished. Marking sending
                // complete lets a waiting Discover leave its poll loop.
                SendingComplete = true;
                Log.DebugFormat("Cancelled");
            }
            else
            {
                Log.DebugFormat("Write not complete!");
            }
        }

        private void ReceiveCallback(IAsyncResult result)
        {
            IPEndPoint responder = null;
            try
            {
                // After cancellation the completed receive is not read. Because the loop below
                // also checks cancellation, the receive chain stops here.
                if (!Cancellation.IsCancellationRequested)
                {
                    // Get response
                    var responseBytes = Socket.EndReceive(result, ref responder);
                    var response = new SnmpDiscoveryResponse(responder, responseBytes);
                    Log.DebugFormat("Got data from {0}", responder);
                    if (response.Valid)
                    {
                        // The lock keeps concurrent receive callbacks from adding to the list at
                        // the same time; Discover returns this same list.
                        lock (Discoveries)
                        {
                            Discoveries.Add(response);
                        }
                        Log.DebugFormat("Got response {0}", response.Variable);
                    }
                    else
                    {
                        Log.DebugFormat("Invalid response");
                    }
                }
            }
            catch (SocketException ex)
            {
                // ignore connectionreset - .NET socket issue only. Unix based has a nice time out when port is unreachable.
                if (ex.ErrorCode != (int)SocketError.ConnectionReset)
                    Log.DebugFormat("Error ReceiveCallback {0} {1}", responder, ex.Message);
            }
            catch (ObjectDisposedException ex)
            {
                // Happens when Discover's finally block closes the socket while a receive is still
                // pending.
                Log.DebugFormat("Error ReceiveCallback {0} {1}", responder, ex.Message);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Unexpected error ReceiveCallback {0} {1}", responder, ex.Message);
                Log.Error("Unexpected Error at  ReceiveCallback", ex);
            }
            
            // Re-arms the next receive whether or not this one succeeded, retrying every 200 ms if
            // BeginReceive throws, until Discover ends or is cancelled.
            while (!Cancellation.IsCancellationRequested && IsRunning)
            {
                try
                {
                    Socket.BeginReceive(ReceiveCallback, null);
                    // Continue to consume responses regardless
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    Thread.Sleep(200);
                    Log.DebugFormat("Retry read...");
                    continue;
                }
                break;
            }
        }

        public override List<SnmpDiscoveryResponse> Discover(IEnumerable<IPAddress> addresses, CancellationToken cancellation)
        {
            // An instance serves one sweep at a time. IsRunning is cleared in the finally block,
            // so the same instance can run again afterwards.
            if (IsRunning) throw new NotSupportedException("already running");

            IsRunning = true;
            SendingComplete = false;
            Cancellation = cancellation;
            // Each call gets a fresh list and socket, so results from an earlier sweep are never
            // mixed in.
            Discoveries = new List<SnmpDiscoveryResponse>();
            Socket = new System.Net.Sockets.UdpClient(AddressFamily.InterNetwork);
            Log.InfoFormat("Created socket {0}, this {1}", Socket.GetHashCode(), GetHashCode());
            try
            {
                Socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 2500);
                Addresses = addresses.GetEnumerator();
                // An empty address list skips sending and receiving and returns the empty list at
                // once; the finally block still closes the socket.
                if (Addresses.MoveNext())
                {
                    // Stays true only when every first send failed, so no send callback will end the sending.
                    var noneSent = true;
                    // Tries addresses in order until one BeginSend is accepted. Each failing
                    // address is skipped after a 100 ms pause, so the chain starts from the first
                    // address that could be sent.
                    do
                    {
                        try
                        {

                            var endPoint = new IPEndPoint(Addresses.Current, Port);
                            var request = new SnmpDiscoveryRequest(endPoint, Version, Community);
                            Socket.BeginSend(request.Bytes, request.Bytes.Length,
                                endPoint, SendCallback, request);
                            noneSent = false;
                            break;
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error in first send", e);
                            Thread.Sleep(100);
                        }
                    }
                    while (Addresses.MoveNext());
                    if (noneSent) SendingComplete = true;
                    // Starts the receive chain, retrying every 100 ms with no limit until
                    // BeginReceive succeeds.
                    do
                    {
                        try
                        {
                            Socket.BeginReceive(ReceiveCallback, null);
                            break;
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error in first receive", e);
                            Thread.Sleep(100);
                        }
                    } while (true);
                }
                else
                {
                    SendingComplete = true;
                    return Discoveries;
                }

                // Cancellation here throws OperationCanceledException out of Discover, so a sweep
                // cancelled while sending returns no list.
                while (!SendingComplete)
                {
                    if (Cancellation.IsCancellationRequested)
                        Cancellation.ThrowIfCancellationRequested();
                    Thread.Sleep(100);
                }
                Log.InfoFormat("Send complete, socket {0}, this {1}", Socket.GetHashCode(), GetHashCode());

                // Could be cancelled at any time - this is the only really safe way to return discoveries
                if (!Cancellation.IsCancellationRequested)
                {
                    // Wait for responses to timeout
                    Log.DebugFormat("Wait for timeouts");
                    Thread.Sleep(ReceiveTimeout);
                }

                return Discoveries;
            }
            finally
            {
                try
                {
                    Log.InfoFormat("Closing socket {0}, this {1}", Socket.GetHashCode(), GetHashCode());
                    // Closing the socket ends any pending receive, and that receive's callback
                    // then sees the disposed socket.
                    Socket.Close();
                }
                catch (Exception e)
                {
                    Log.Error("Error closing socket", e);
                }
                IsRunning = false;
            }
        }

        #region Nested type: AsyncDiscovererFactory

        public class AsyncDiscovererFactory : BlockingDiscovererFactory
        {
            /// <summary>
            /// Each Create returns a new instance, so separate sweeps need separate instances.
            /// </summary>
            public override BlockingDiscoverer Create(VersionCode version, string community, int port, TimeSpan packetPause)
            {
                return new BlockingAsyncDiscoverer(version, community, port, packetPause);
            }
        }

        #endregion
    }
}
