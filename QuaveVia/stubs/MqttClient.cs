// Stand-in for an MQTT client library, which no registry serves for .NET Framework: a small
// MQTT 3.1.1 client over TCP with what the service calls (connect, publish at QoS 0, disconnect).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

internal sealed class MqttClient
{
    private readonly string host;
    private readonly int port;
    private TcpClient connection;
    private NetworkStream stream;

    public MqttClient(string host, int port)
    {
        this.host = host;
        this.port = port;
    }

    /// <summary>
    /// Opens a clean session with keep-alive off and waits for the broker's CONNACK; a refusal
    /// throws.
    /// </summary>
    public void Connect(string clientId)
    {
        connection = new TcpClient(host, port);
        stream = connection.GetStream();
        MemoryStream body = new MemoryStream();
        WriteString(body, "MQTT");
        body.WriteByte(4);
        body.WriteByte(0x02);
        body.WriteByte(0);
        body.WriteByte(0);
        WriteString(body, clientId);
        Send(0x10, body.ToArray());
        byte[] ack = new byte[4];
        for (int read = 0; read < ack.Length; )
        {
            int count = stream.Read(ack, read, ack.Length - read);
            if (count == 0)
            {
                throw new IOException("MQTT broker closed the connection");
            }
            read += count;
        }
        if (ack[0] != 0x20 || ack[3] != 0)
        {
            throw new IOException("MQTT broker refused the connection, code " + ack[3]);
        }
    }

    public void Publish(string topic, string message)
    {
        MemoryStream body = new MemoryStream();
        WriteString(body, topic);
        byte[] payload = Encoding.UTF8.GetBytes(message);
        body.Write(payload, 0, payload.Length);
        Send(0x30, body.ToArray());
    }

    public void Disconnect()
    {
        try
        {
            Send(0xE0, new byte[0]);
        }
        finally
        {
            connection.Close();
        }
    }

    private void Send(byte header, byte[] body)
    {
        MemoryStream packet = new MemoryStream();
        packet.WriteByte(header);
        // The remaining length takes seven bits a byte, the high bit saying more follow.
        int length = body.Length;
        do
        {
            byte digit = (byte)(length % 128);
            length /= 128;
            packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
        }
        while (length > 0);
        packet.Write(body, 0, body.Length);
        stream.Write(packet.ToArray(), 0, (int)packet.Length);
        stream.Flush();
    }

    private static void WriteString(MemoryStream target, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        target.WriteByte((byte)(bytes.Length >> 8));
        target.WriteByte((byte)bytes.Length);
        target.Write(bytes, 0, bytes.Length);
    }
}
