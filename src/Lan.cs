/*
 * Lets two instances play over the local network. Host opens a TCP listener on a system-chosen
 * port and advertises it over mDNS; Browse queries for the service now and every 2.5 seconds,
 * collecting instance names, SRV targets and address records into peers and hosts; Join resolves a
 * peer to an endpoint and connects. Either side then holds a single connection guarded by gate and
 * exchanges newline-terminated JSON. Every state change is reported through Emit as an object with
 * an "ev" field, and Host calls Leave first, so one role is active at a time.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Makaretu.Dns;
using Message = Makaretu.Dns.Message;

namespace MolaArcade;

// Yerel ağda çok oyunculu bağlantı: mDNS ile yayın/keşif, TCP üzerinden bir
// aracı + bir konuk, satır başına bir JSON mesajı ("JSON + '\n'").
sealed class Lan : IDisposable
{
    /// <summary>
    /// Must agree with the suffix checked in OnInstance and the labels built by InstanceName.
    /// </summary>
    public const string ServiceType = "_molaarcade._tcp";

    // Yayınlanan ad: makine adı + süreç numarasından türetilir.
    public readonly string MyName = Environment.MachineName + " #" + Environment.ProcessId % 100;
    /// <summary>
    /// Invoked on whichever thread raised the event; the receiver decides where to handle it.
    /// </summary>
    public Action<JsonObject>? Emit;   // JS'e giden olaylar

    /// <summary>
    /// Guards conn and stream together, so Send and Closed always see a matching pair.
    /// </summary>
    readonly object gate = new();
    ServiceDiscovery? sd;
    ServiceProfile? profile;
    TcpListener? listener;
    TcpClient? conn;
    NetworkStream? stream;
    System.Threading.Timer? requery;
    bool browsing;

    /// <summary>
    /// Builds {"ev": ev} and lets fill add fields, for example {"ev":"hosting","name":"PC #45"}.
    /// </summary>
    void Fire(string ev, Action<JsonObject>? fill = null)
    {
        var o = new JsonObject { ["ev"] = ev };
        fill?.Invoke(o);
        Emit?.Invoke(o);
    }

    /// <summary>
    /// Created lazily once and reused, so the event handlers are attached a single time; Dispose
    /// clears it.
    /// </summary>
    ServiceDiscovery Discovery()
    {
        if (sd is not null) return sd;
        sd = new ServiceDiscovery();
        sd.ServiceInstanceDiscovered += OnInstance;
        sd.ServiceInstanceShutdown += OnShutdown;
        // Ham yanıtlar da dinlenir: SRV ve adres kayıtları ayrıca toplanır.
        sd.Mdns.AnswerReceived += OnAnswer;
        return sd;
    }

    // ------------------------------------------------------------------ araç

    public void Host()
    {
        Leave();
        try
        {
            // Port 0 lets the system choose a free port, which is then read back and advertised.
            listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var d = Discovery();
            profile = new ServiceProfile(MyName, ServiceType, (ushort)port);
            d.Advertise(profile);
            d.Announce(profile);
            Fire("hosting", o => o["name"] = MyName);
            // The accept loop is not awaited; it ends when Leave stops the listener and the
            // pending accept throws.
            _ = AcceptAsync(listener);
        }
        catch (Exception ex)
        {
            Fire("error", o => o["text"] = Loc.T("Sunucu açılamadı: ", "Couldn’t start the server: ") + ex.Message);
        }
    }

    async Task AcceptAsync(TcpListener l)
    {
        try
        {
            while (true)
            {
                var c = await l.AcceptTcpClientAsync();
                // A single guest is kept: while a connection exists, further clients are closed
                // right away.
                lock (gate) { if (conn is not null) { c.Close(); continue; } }
                Attach(c, "host");
            }
        }
        catch { /* Leave() dinleyiciyi kapatır */ }
    }

    // ------------------------------------------------------------------ eş

    public void Browse()
    {
        try
        {
            // Queries once immediately, then every 2500 ms while browsing stays true; an earlier
            // timer is replaced, and the current peer list, possibly empty, is published at once.
            var d = Discovery();
            browsing = true;
            d.QueryServiceInstances(ServiceType);
            requery?.Dispose();
            requery = new System.Threading.Timer(_ =>
            {
                try { if (browsing) sd?.QueryServiceInstances(ServiceType); } catch { }
            }, null, 2500, 2500);
            PublishPeers();
        }
        catch (Exception ex)
        {
            Fire("error", o => o["text"] = Loc.T("Ağ taranamadı: ", "Couldn’t scan the network: ") + ex.Message);
        }
    }

    /// <summary>
    /// The name must be a key in peers. Up to 20 rounds 200 ms apart, about 4 seconds, query the
    /// SRV record until Host is known and then A and AAAA records; OnAnswer fills the peer as
    /// answers arrive.
    /// </summary>
    public async void Join(string name)
    {
        if (!peers.TryGetValue(name, out var p))
        {
            Fire("error", o => o["text"] = Loc.T("Eş bulunamadı", "Peer not found"));
            return;
        }
        try
        {
            for (int i = 0; i < 20 && Endpoint(p) is null; i++)
            {
                if (p.Host is null) sd?.Mdns.SendQuery(InstanceName(name), DnsClass.IN, DnsType.SRV);
                else
                {
                    sd?.Mdns.SendQuery(p.Host, DnsClass.IN, DnsType.A);
                    sd?.Mdns.SendQuery(p.Host, DnsClass.IN, DnsType.AAAA);
                }
                await Task.Delay(200);
            }
            var ep = Endpoint(p);
            if (ep is null)
            {
                Fire("error", o => o["text"] = Loc.T("Eş çözümlenemedi", "Couldn’t resolve peer"));
                return;
            }
            // The socket uses the chosen address family; NoDelay sends small messages without
            // batching.
            var c = new TcpClient(ep.AddressFamily) { NoDelay = true };
            await c.ConnectAsync(ep.Address, ep.Port);
            Attach(c, "guest");
        }
        catch (Exception ex)
        {
            Fire("error", o => o["text"] = Loc.T("Bağlanılamadı: ", "Couldn’t connect: ") + ex.Message);
        }
    }

    // Eşin bilinen adreslerine SRV hedefi için önbellektekiler de katılır;
    // önce IPv4, sonra link-local olmayan IPv6, yoksa ilk adres seçilir.
    IPEndPoint? Endpoint(Peer p)
    {
        // A port of 0 means no SRV record has been seen yet. Any IPv4 address wins over IPv6; with
        // only a link-local and a global IPv6 address, the global one is chosen.
        if (p.Port == 0) return null;
        var all = p.Addresses.ToList();
        if (p.Host is not null && hosts.TryGetValue(p.Host, out var lst)) all.AddRange(lst);
        var address = all.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
        address ??= all.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetworkV6 && !x.IsIPv6LinkLocal)
                    ?? all.FirstOrDefault();
        return address is null ? null : new IPEndPoint(address, p.Port);
    }

    // ------------------------------------------------------------------ keşif

    static string Instance(DomainName n) => n.Labels.Count > 0 ? n.Labels[0] : n.ToString();

    // Eş adını tam hizmet örneği adına (_molaarcade._tcp.local) çevirir.
    static DomainName InstanceName(string name) => new(new[] { name, "_molaarcade", "_tcp", "local" });

    /// <summary>
    /// Keyed by instance label; concurrent because discovery callbacks write while Join and
    /// PublishPeers read.
    /// </summary>
    readonly ConcurrentDictionary<string, Peer> peers = new();
    /// <summary>
    /// Collects every address record seen, for any host, keyed case-insensitively by host name;
    /// entries are appended without de-duplication.
    /// </summary>
    readonly ConcurrentDictionary<string, List<IPAddress>> hosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Host and Port come from the SRV record, Addresses from address records whose name equals
    /// Host.
    /// </summary>
    sealed class Peer
    {
        public string? Host;
        public int Port;
        public readonly List<IPAddress> Addresses = new();
    }

    void OnInstance(object? s, ServiceInstanceDiscoveryEventArgs e)
    {
        var inst = e.ServiceInstanceName;
        // Instances of other services are ignored, and so is this process's own by name.
        if (!inst.ToString().EndsWith("_molaarcade._tcp.local", StringComparison.OrdinalIgnoreCase)) return;
        string peerName = Instance(inst);
        if (peerName == MyName) return;
        var p = peers.GetOrAdd(peerName, _ => new Peer());
        Absorb(e.Message, p, inst);
        PublishPeers();
    }

    void OnShutdown(object? s, ServiceInstanceShutdownEventArgs e)
    {
        // A peer that announces shutdown disappears from the published list.
        if (peers.TryRemove(Instance(e.ServiceInstanceName), out _)) PublishPeers();
    }

    void OnAnswer(object? s, MessageEventArgs e)
    {
        // Every raw answer is matched against each known peer, so SRV and address records that
        // arrive outside the discovery event still complete it.
        foreach (var kv in peers) Absorb(e.Message, kv.Value, InstanceName(kv.Key));
        foreach (var r in e.Message.Answers.Concat(e.Message.AdditionalRecords))
            if (r is AddressRecord a) hosts.GetOrAdd(a.Name.ToString(), _ => new()).Add(a.Address);
    }

    /// <summary>
    /// Records are scanned as Answers then AdditionalRecords; an address record counts only once
    /// Host is known, so within a message it must follow the SRV record, otherwise the hosts cache
    /// supplies it later.
    /// </summary>
    static void Absorb(Message m, Peer p, DomainName instance)
    {
        foreach (var r in m.Answers.Concat(m.AdditionalRecords))
        {
            if (r is SRVRecord s && r.Name == instance) { p.Host = s.Target.ToString(); p.Port = s.Port; }
            else if (r is AddressRecord a && p.Host is not null
                     && string.Equals(a.Name.ToString(), p.Host, StringComparison.OrdinalIgnoreCase)
                     && !p.Addresses.Contains(a.Address)) p.Addresses.Add(a.Address);
        }
    }

    void PublishPeers()
    {
        var list = new JsonArray();
        foreach (var n in peers.Keys.OrderBy(x => x)) list.Add(n);
        Fire("peers", o => o["list"] = list);
    }

    // ------------------------------------------------------------------ tünel

    void Attach(TcpClient c, string role)
    {
        // Any previous connection is closed and replaced under the lock; browsing and its timer
        // stop because a session is now active.
        lock (gate) { conn?.Close(); conn = c; stream = c.GetStream(); }
        browsing = false;
        requery?.Dispose(); requery = null;
        Fire("connected", o => o["role"] = role);
        _ = ReceiveAsync(c);
    }

    async Task ReceiveAsync(TcpClient c)
    {
        // Bytes collect in line until '\n', so a message may span reads: receiving {"a":1}\n{"b"
        // emits one msg and keeps {"b" for the next read. Decoding only at the newline keeps
        // multi-byte UTF-8 characters split across reads intact.
        var buf = new byte[65536];
        var line = new MemoryStream();
        try
        {
            var st = c.GetStream();
            while (true)
            {
                int n = await st.ReadAsync(buf);
                // Zero bytes means the peer closed the connection.
                if (n <= 0) break;
                for (int i = 0; i < n; i++)
                {
                    if (buf[i] == '\n')
                    {
                        string text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
                        line.SetLength(0);
                        // Lines that fail to parse are dropped; a line holding JSON null emits
                        // nothing.
                        try { if (JsonNode.Parse(text) is { } data) Fire("msg", o => o["data"] = data); }
                        catch { /* bozuk satır */ }
                    }
                    else line.WriteByte(buf[i]);
                }
            }
        }
        catch { /* bağlantı koptu */ }
        // Reached after a normal end or any error.
        Closed(c);
    }

    public void Send(JsonNode data)
    {
        NetworkStream? st;
        // The stream is taken under gate but written outside it; locking the stream itself keeps
        // concurrent messages from interleaving. Sends with no connection, or failing ones, are
        // silently dropped.
        lock (gate) { if (conn is null) return; st = stream; }
        if (st is null) return;
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data.ToJsonString() + "\n");
            lock (st) st.Write(bytes, 0, bytes.Length);   // eşzamanlı yazmalar karışmasın
        }
        catch { }
    }

    void Closed(TcpClient c)
    {
        bool current;
        lock (gate)
        {
            // Only the still-current connection clears state and emits "closed"; a connection
            // already replaced by Attach or cleared by Leave closes silently.
            current = ReferenceEquals(conn, c);
            if (current) { conn = null; stream = null; }
        }
        try { c.Close(); } catch { }
        if (current) Fire("closed");
    }

    // Yayını, taramayı ve bağlantıyı kapatır (çok oyunculu kapat).
    public void Leave()
    {
        // Stops the requery timer, drops the connection, stops the listener and withdraws the
        // advertisement; the discovery object is kept for reuse, and clearing peers emits no
        // "peers" event.
        browsing = false;
        requery?.Dispose(); requery = null;
        TcpClient? c;
        lock (gate) { c = conn; conn = null; stream = null; }
        try { c?.Close(); } catch { }
        try { listener?.Stop(); } catch { }
        listener = null;
        if (profile is not null)
        {
            try { sd?.Unadvertise(profile); } catch { }
            profile = null;
        }
        peers.Clear();
    }

    public void Dispose()
    {
        // Leave runs first so the advertisement is withdrawn before discovery is disposed.
        Leave();
        try { sd?.Dispose(); } catch { }
        sd = null;
    }
}
