/*
 * Announces this machine on an IPv4 multicast group and collects the same announcements from other
 * instances heard through private or domain network adapters. A dispatcher timer calls Refresh
 * every four seconds. Refresh reads qualifying adapters on a worker task, rebuilds the shared
 * receive socket through SetAdapters when their addresses change, sends one announcement per
 * adapter, then expires silent peers. Listen runs a receive loop for each socket and passes every
 * datagram to Observe, which validates it and records or refreshes a Peer. A generation counter,
 * bumped by Stop, lets awaited work detect that it has been stopped.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CyteRel.Native
{
    // Optional discovery identifies plausible local devices by multicast on private
    // or domain networks. It only lists what it hears; it does not connect to them.
    internal sealed class LocalNetworkDiscovery
    {
        private static readonly System.Net.IPAddress Group = System.Net.IPAddress.Parse("239.255.42.30");
        private static readonly System.Net.IPEndPoint Destination = new System.Net.IPEndPoint(Group, 38478);
        private static readonly Guid NetworkListManager = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
        /// <summary>
        /// Allows 1 to 40 letters, digits, underscores, dots or hyphens; the constructor reduces
        /// the local name to this same set, so its own announcements pass remote checks.
        /// </summary>
        private static readonly Regex DeviceName = new Regex("\\A[A-Za-z0-9_.-]{1,40}\\z");
        /// <summary>
        /// With announcements every four seconds, a peer survives about three missed rounds before
        /// removal.
        /// </summary>
        private static readonly TimeSpan PresenceLifetime = TimeSpan.FromSeconds(15);

        private sealed class Adapter
        {
            internal readonly System.Net.IPAddress Address;
            internal readonly System.Net.IPAddress Mask;

            internal Adapter(System.Net.IPAddress address, System.Net.IPAddress mask)
            {
                Address = address;
                Mask = mask;
            }

            internal bool Contains(System.Net.IPAddress address)
            {
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                    System.Net.IPAddress.IsLoopback(address)) return false;
                byte[] local = Address.GetAddressBytes();
                byte[] mask = Mask.GetAddressBytes();
                byte[] remote = address.GetAddressBytes();
                for (int i = 0; i < 4; i++)
                {
                    if ((local[i] & mask[i]) != (remote[i] & mask[i])) return false;
                }
                return true;
            }
        }

        internal sealed class Peer
        {
            internal readonly string Name;
            internal readonly System.Net.IPAddress Address;
            /// <summary>
            /// Updated by Observe on each repeated announcement and compared with UtcNow by
            /// ExpirePeers.
            /// </summary>
            internal DateTime LastSeen;

            internal Peer(string name, System.Net.IPAddress address)
            {
                Name = name;
                Address = address;
                LastSeen = DateTime.UtcNow;
            }
        }

        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Keyed by the sender's instance GUID, so machines with equal names stay distinct and
        /// repeats update one entry.
        /// </summary>
        private readonly Dictionary<Guid, Peer> peers = new Dictionary<Guid, Peer>();
        /// <summary>
        /// Sent in every announcement so Observe can drop this object's own packets looped back by
        /// multicast.
        /// </summary>
        private readonly Guid instance = Guid.NewGuid();
        private System.Net.Sockets.UdpClient receiver;
        private Adapter[] links = new Adapter[0];
        /// <summary>
        /// Changed only by Stop; each Refresh captures it and abandons its work after an await if
        /// it differs.
        /// </summary>
        private int generation;
        private bool running;
        /// <summary>
        /// Prevents overlapping passes when a tick arrives while an earlier Refresh is still
        /// awaiting.
        /// </summary>
        private bool refreshing;

        internal LocalNetworkDiscovery()
        {
            // Each disallowed character becomes a hyphen, so "LAB PC#2" becomes "LAB-PC-2"; the
            // length is then cut to 40 to satisfy DeviceName.
            Name = Regex.Replace(Environment.MachineName, @"[^A-Za-z0-9_.-]", "-");
            if (Name.Length == 0) Name = "CyteRel";
            if (Name.Length > 40) Name = Name.Substring(0, 40);
            timer.Tick += delegate { Refresh(); };
        }

        internal string Name { get; private set; }
        internal string Status { get; private set; }
        /// <summary>
        /// Distinct because two interfaces may report the same address.
        /// </summary>
        internal System.Net.IPAddress[] Addresses { get { return links.Select(delegate (Adapter link) { return link.Address; }).Distinct().ToArray(); } }
        /// <summary>
        /// Returns a sorted snapshot, so callers can enumerate it while Observe keeps changing the
        /// dictionary.
        /// </summary>
        internal Peer[] Peers { get { return peers.Values.OrderBy(delegate (Peer peer) { return peer.Name; }, StringComparer.CurrentCultureIgnoreCase).ToArray(); } }
        internal event Action Changed;

        internal void Start()
        {
            if (running) return;
            running = true;
            Status = "Détection en cours…";
            timer.Start();
            // Runs the first pass at once instead of waiting for the first tick.
            Refresh();
        }

        internal void Stop()
        {
            if (!running) return;
            running = refreshing = false;
            // An in-flight Refresh sees the new generation after its next await and leaves state
            // alone; refreshing is reset here because that stale pass will not reset it.
            ++generation;
            timer.Stop();
            CloseReceiver();
            links = new Adapter[0];
            peers.Clear();
            Status = "";
        }

        /// <summary>
        /// Exceptions outside the filtered list escape this async void method onto the dispatcher.
        /// </summary>
        internal async void Refresh()
        {
            if (!running || refreshing) return;
            int served = generation;
            refreshing = true;
            try
            {
                Adapter[] available = await Task.Run(delegate { return ReadPrivateAdapters(); });
                if (served != generation) return;
                // Compares ordered address lists, which are stable because ReadPrivateAdapters
                // sorts them; masks are not compared.
                bool changed = !available.Select(delegate (Adapter link) { return link.Address; }).SequenceEqual(
                    links.Select(delegate (Adapter link) { return link.Address; }));
                // Also rebuilds when the receiver was lost, for instance after Listen closed it on
                // a socket error, even with unchanged addresses.
                if (changed || (receiver == null && available.Length > 0)) SetAdapters(available);
                if (receiver != null)
                {
                    // Tag, 32-digit GUID and name on three lines, the layout Observe parses; at
                    // most 9+1+32+1+40 = 83 bytes, under Observe's 96-byte limit.
                    byte[] packet = Encoding.ASCII.GetBytes("CYTEREL/1\n" + instance.ToString("N") + "\n" + Name);
                    foreach (Adapter link in links)
                    {
                        try
                        {
                            // Binding to the adapter's address and setting it as the multicast
                            // interface sends each announcement out through that adapter; a TTL of
                            // 1 keeps it on the local subnet.
                            using (var sender = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(link.Address, 0)))
                            {
                                sender.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP,
                                    System.Net.Sockets.SocketOptionName.MulticastInterface, link.Address.GetAddressBytes());
                                sender.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP,
                                    System.Net.Sockets.SocketOptionName.MulticastTimeToLive, 1);
                                await sender.SendAsync(packet, packet.Length, Destination);
                            }
                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                            // Individual interfaces can disappear while sending.
                        }
                        // Checked after each send because Stop may have run during the await.
                        if (served != generation) return;
                    }
                }
                // Expiry runs once per pass, so a peer may stay listed up to one interval past 15
                // seconds.
                ExpirePeers();
                Status = receiver == null ? NativeLanguage.Text("Aucun réseau privé IPv4 détecté.") :
                    NativeLanguage.Text("Détection active sur le réseau privé.");
            }
            catch (Exception error)
            {
                if (served != generation) return;
                // Only COM, binder, cast, network-information and socket failures become an
                // unavailable status; anything else propagates.
                if (!(error is System.Runtime.InteropServices.COMException)
                    && !(error is System.Net.NetworkInformation.NetworkInformationException)
                    && !(error is System.Net.Sockets.SocketException)
                    && !(error is InvalidCastException)
                    && !(error is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)) throw;
                // Leaves receiver null so the next tick retries SetAdapters if adapters are found.
                CloseReceiver();
                links = new Adapter[0];
                peers.Clear();
                Status = NativeLanguage.Text("La détection réseau est indisponible. Réessayez.");
            }
            finally
            {
                // A stale pass must not clear refreshing for a newer pass or raise Changed after
                // Stop.
                if (served == generation)
                {
                    refreshing = false;
                    Notify();
                }
            }
        }

        /// <summary>
        /// Peers are cleared because they were accepted against the old subnets. With no adapters
        /// the receiver stays null; if binding or joining throws, the socket is closed and
        /// Refresh's catch handles the rethrow.
        /// </summary>
        private void SetAdapters(Adapter[] available)
        {
            CloseReceiver();
            links = available;
            peers.Clear();
            if (links.Length == 0) return;
            var socket = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            try
            {
                // Shared address use lets other sockets bind the same port and receive the group
                // traffic too.
                socket.Client.ExclusiveAddressUse = false;
                socket.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket,
                    System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                socket.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, Destination.Port));
                // Joins once per adapter address so announcements arriving on any qualifying
                // interface reach this socket.
                foreach (Adapter link in links) socket.JoinMulticastGroup(Group, link.Address);
            }
            catch
            {
                socket.Close();
                throw;
            }
            receiver = socket;
            Listen(socket);
        }

        private async void Listen(System.Net.Sockets.UdpClient socket)
        {
            // CloseReceiver nulls the field before closing, so a pending receive fails with
            // ObjectDisposedException and the loop exits quietly.
            while (object.ReferenceEquals(receiver, socket))
            {
                System.Net.Sockets.UdpReceiveResult packet;
                try
                {
                    packet = await socket.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // Only closes the receiver if it is still current, so a stale loop cannot
                    // close its replacement.
                    if (object.ReferenceEquals(receiver, socket)) CloseReceiver();
                    break;
                }
                // Rechecked after the await because the socket may have been replaced while
                // waiting.
                if (object.ReferenceEquals(receiver, socket)) Observe(packet.Buffer, packet.RemoteEndPoint.Address);
            }
        }

        private void Observe(byte[] packet, System.Net.IPAddress address)
        {
            // Rejects oversized datagrams and senders outside every adapter's subnet before
            // parsing.
            if (packet.Length > 96 || !links.Any(delegate (Adapter link) { return link.Contains(address); })) return;
            string[] lines = Encoding.ASCII.GetString(packet).Split('\n');
            Guid id;
            // Exactly three lines are required, so a trailing newline adds an empty fourth line
            // and is rejected.
            if (lines.Length != 3 || lines[0] != "CYTEREL/1" || !Guid.TryParseExact(lines[1], "N", out id) ||
                id == Guid.Empty || id == instance || !DeviceName.IsMatch(lines[2])) return;
            Peer found;
            // A known peer only gets its timestamp refreshed; its first name and address are kept.
            // New peers are capped at 64 until some expire.
            if (peers.TryGetValue(id, out found)) found.LastSeen = DateTime.UtcNow;
            else if (peers.Count < 64)
            {
                peers.Add(id, new Peer(lines[2], address));
                // Only new peers raise Changed here; timestamp refreshes do not.
                Notify();
            }
        }

        private void ExpirePeers()
        {
            DateTime now = DateTime.UtcNow;
            // Keys are copied to an array first because removing entries while enumerating the
            // dictionary would throw.
            foreach (Guid id in peers.Where(delegate (KeyValuePair<Guid, Peer> pair) {
                return now - pair.Value.LastSeen >= PresenceLifetime; }).Select(delegate (KeyValuePair<Guid, Peer> pair) { return pair.Key; }).ToArray())
                peers.Remove(id);
        }

        private void CloseReceiver()
        {
            System.Net.Sockets.UdpClient socket = receiver;
            // Clearing the field first makes Listen's reference checks fail, ending its loop.
            receiver = null;
            if (socket != null) socket.Close();
        }

        private void Notify() { if (Changed != null) Changed(); }

        // COM enumeration is synchronous and can occasionally take long enough to be
        // visible. Keep it off the presentation thread.
        private static Adapter[] ReadPrivateAdapters()
        {
            // Collects adapter GUIDs from connected COM network connections in the categories
            // below, then keeps .NET interfaces that are up, support multicast and have a matching
            // Id.
            var networks = new HashSet<Guid>();
            object manager = Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManager));
            object rows = null;
            try
            {
                rows = ((dynamic)manager).GetNetworkConnections();
                foreach (object raw in (System.Collections.IEnumerable)rows)
                {
                    object row = null, network = null;
                    try
                    {
                        row = raw;
                        if (!((dynamic)row).IsConnected) continue;
                        network = ((dynamic)row).GetNetwork();
                        int category = Convert.ToInt32(((dynamic)network).GetCategory());
                        if (category == 1 || category == 2) // Private or domain network.
                        {
                            Guid adapter;
                            // The adapter id is converted to text and parsed; ids that do not
                            // parse are skipped.
                            if (Guid.TryParse(Convert.ToString((object)((dynamic)row).GetAdapterId()), out adapter)) networks.Add(adapter);
                        }
                    }
                    finally
                    {
                        // Released in finally so every COM reference is dropped, even when a row
                        // throws or is skipped by continue.
                        Release(network);
                        Release(raw);
                    }
                }
            }
            finally
            {
                Release(rows);
                Release(manager);
            }
            var available = new List<Adapter>();
            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                Guid id;
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up || !nic.SupportsMulticast ||
                    !Guid.TryParse(nic.Id, out id) || !networks.Contains(id)) continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    // Contains needs a mask, so addresses without one or with a mask equal to
                    // IPAddress.Any are skipped, as are non-IPv4 and loopback addresses.
                    if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                        System.Net.IPAddress.IsLoopback(address.Address) || address.IPv4Mask == null ||
                        address.IPv4Mask.Equals(System.Net.IPAddress.Any)) continue;
                    available.Add(new Adapter(address.Address, address.IPv4Mask));
                }
            }
            // Ordinal sorting of the address text gives Refresh a deterministic order to compare.
            return available.OrderBy(delegate (Adapter link) { return link.Address.ToString(); }, StringComparer.Ordinal).ToArray();
        }

        private static void Release(object value)
        {
            // Null and non-COM values are ignored, so callers can pass anything they hold.
            if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
        }
    }
}
