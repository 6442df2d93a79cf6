// Stand-in for Lextm.SharpSnmpLib.Messaging (the SharpSnmpLib package is not served by NuGet
// here): SNMP v1/v2c GET and GETNEXT-based walks over UDP, with the messages BER-encoded and
// decoded here. Only the members SnmpClient calls are provided.
using System.Net;
using System.Net.Sockets;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>How far a walk goes.</summary>
public enum WalkMode
{
    /// <summary>Until the agent answers endOfMibView.</summary>
    Default,
    /// <summary>Until the next OID leaves the subtree under the root, or endOfMibView.</summary>
    WithinSubtree,
}

/// <summary>Raised when an agent answers with a non-zero error status.</summary>
public sealed class ErrorException : Exception
{
    public ErrorException(string message) : base(message)
    {
    }
}

/// <summary>SNMP requests, one UDP exchange each.</summary>
public static class Messenger
{
    private static int _nextRequestId = Environment.ProcessId & 0xFFFF;

    /// <summary>GET: the values of <paramref name="variables"/>' OIDs, in the order asked.</summary>
    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community,
        IList<Variable> variables, int timeout)
        => Exchange(version, endpoint, community, SnmpType.GetRequestPdu, variables, timeout);

    /// <summary>
    /// Walks the subtree under <paramref name="table"/> with GETNEXT, adding each variable to
    /// <paramref name="list"/> as it arrives, and returns how many were added.
    /// </summary>
    public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community,
        ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
    {
        int added = 0;
        var current = table;
        while (true)
        {
            var next = Exchange(version, endpoint, community, SnmpType.GetNextRequestPdu,
                [new Variable(current)], timeout)[0];
            if (next.Data.TypeCode == SnmpType.EndOfMibView) break;
            if (mode == WalkMode.WithinSubtree && !next.Id.IsBelow(table)) break;
            // An agent must answer a larger OID; one that does not would loop for ever.
            if (Compare(next.Id, current) <= 0) break;

            list.Add(next);
            added++;
            current = next.Id;
        }
        return added;
    }

    private static int Compare(ObjectIdentifier a, ObjectIdentifier b)
    {
        var x = a.ToNumerical();
        var y = b.ToNumerical();
        for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return x.Length.CompareTo(y.Length);
    }

    private static IList<Variable> Exchange(VersionCode version, IPEndPoint endpoint, OctetString community,
        SnmpType pduType, IList<Variable> variables, int timeout)
    {
        int requestId = Interlocked.Increment(ref _nextRequestId) & 0x7FFFFFFF;
        var message = Ber.Sequence(SnmpType.Sequence,
            Ber.Encode(new Integer32((int)version)),
            Ber.Encode(community),
            Ber.Sequence(pduType,
                Ber.Encode(new Integer32(requestId)),
                Ber.Encode(new Integer32(0)),
                Ber.Encode(new Integer32(0)),
                Ber.Sequence(SnmpType.Sequence, variables
                    .Select(v => Ber.Sequence(SnmpType.Sequence, Ber.Encode(v.Id), Ber.Encode(v.Data)))
                    .ToArray())));

        using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.SendTo(message, endpoint);

        var buffer = new byte[65535];
        var deadline = Environment.TickCount64 + timeout;
        while (true)
        {
            var left = deadline - Environment.TickCount64;
            if (left <= 0 || !socket.Poll(TimeSpan.FromMilliseconds(left), SelectMode.SelectRead))
                throw new TimeoutException($"No answer from {endpoint} within {timeout} ms.");

            EndPoint from = new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetwork
                ? IPAddress.Any : IPAddress.IPv6Any, 0);
            int length;
            try
            {
                length = socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException)
            {
                // An ICMP error for an earlier datagram; keep waiting for the answer.
                continue;
            }

            var response = TryReadResponse(buffer.AsSpan(0, length).ToArray(), requestId);
            if (response is null) continue;

            var (errorStatus, errorIndex, bindings) = response.Value;
            if (errorStatus != 0)
                throw new ErrorException($"{endpoint} answered error status {errorStatus} at index {errorIndex}.");
            return bindings;
        }
    }

    /// <summary>Decodes a Response PDU; null for anything else or another request's answer.</summary>
    private static (int ErrorStatus, int ErrorIndex, IList<Variable> Bindings)? TryReadResponse(byte[] datagram, int requestId)
    {
        try
        {
            var reader = new Ber.Reader(datagram);
            var message = reader.ReadTlv(SnmpType.Sequence);
            message.ReadTlv(SnmpType.Integer32);
            message.ReadTlv(SnmpType.OctetString);
            var pdu = message.ReadTlv(SnmpType.ResponsePdu);
            if (Integer32.FromRaw(pdu.ReadTlv(SnmpType.Integer32).Rest()).ToInt32 != requestId) return null;
            var errorStatus = Integer32.FromRaw(pdu.ReadTlv(SnmpType.Integer32).Rest()).ToInt32;
            var errorIndex = Integer32.FromRaw(pdu.ReadTlv(SnmpType.Integer32).Rest()).ToInt32;

            var bindings = new List<Variable>();
            var list = pdu.ReadTlv(SnmpType.Sequence);
            while (!list.AtEnd)
            {
                var binding = list.ReadTlv(SnmpType.Sequence);
                var id = ObjectIdentifier.FromRaw(binding.ReadTlv(SnmpType.ObjectIdentifier).Rest());
                var (type, contents) = binding.ReadAny();
                ISnmpData data = type switch
                {
                    SnmpType.Integer32 => Integer32.FromRaw(contents),
                    SnmpType.OctetString => new OctetString(contents),
                    SnmpType.ObjectIdentifier => ObjectIdentifier.FromRaw(contents),
                    SnmpType.Null => new Null(),
                    _ => new OtherData(type, contents),
                };
                bindings.Add(new Variable(id, data));
            }
            return (errorStatus, errorIndex, bindings);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Basic Encoding Rules: tag, definite length, contents.</summary>
    private static class Ber
    {
        public static byte[] Encode(ISnmpData data) => Tlv((byte)data.TypeCode, data.GetRaw());

        public static byte[] Sequence(SnmpType tag, params byte[][] items) => Tlv((byte)tag, items.SelectMany(i => i).ToArray());

        private static byte[] Tlv(byte tag, byte[] contents)
        {
            var result = new List<byte> { tag };
            if (contents.Length < 0x80)
            {
                result.Add((byte)contents.Length);
            }
            else
            {
                var length = BitConverter.GetBytes(contents.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                result.Add((byte)(0x80 | length.Length));
                result.AddRange(length);
            }
            result.AddRange(contents);
            return result.ToArray();
        }

        /// <summary>Reads TLVs one after another from a span of bytes.</summary>
        public sealed class Reader
        {
            private readonly byte[] _bytes;
            private int _position;

            public Reader(byte[] bytes) => _bytes = bytes;

            public bool AtEnd => _position >= _bytes.Length;

            /// <summary>The bytes not yet read.</summary>
            public byte[] Rest() => _bytes[_position..];

            public Reader ReadTlv(SnmpType expected)
            {
                var (type, contents) = ReadAny();
                if (type != expected) throw new FormatException($"Expected {expected}, read {type}.");
                return new Reader(contents);
            }

            public (SnmpType Type, byte[] Contents) ReadAny()
            {
                if (_position + 2 > _bytes.Length) throw new FormatException("Truncated TLV.");
                var tag = (SnmpType)_bytes[_position++];
                int length = _bytes[_position++];
                if (length >= 0x80)
                {
                    int count = length & 0x7F;
                    if (count is 0 or > 4 || _position + count > _bytes.Length) throw new FormatException("Bad length.");
                    length = 0;
                    for (int i = 0; i < count; i++) length = (length << 8) | _bytes[_position++];
                }
                if (length < 0 || _position + length > _bytes.Length) throw new FormatException("Truncated contents.");
                var contents = _bytes[_position..(_position + length)];
                _position += length;
                return (tag, contents);
            }
        }
    }
}
