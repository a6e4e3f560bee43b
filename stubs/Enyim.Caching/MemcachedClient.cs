// Stand-in for the Enyim.Caching memcached client, which no package registry here serves.
// It speaks memcached's text protocol over TCP to the server in the app setting MemcachedServer.
namespace Enyim.Caching
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.Json;
    using Enyim.Caching.Memcached;

    /// <summary>
    /// A memcached client connected to the server given as host:port in the app setting MemcachedServer.
    /// </summary>
    public class MemcachedClient : IMemcachedClient
    {
        private readonly TcpClient connection;
        private readonly BufferedStream stream;

        public MemcachedClient()
        {
            var server = ConfigurationManager.AppSettings["MemcachedServer"].Split(':');
            connection = new TcpClient(server[0], int.Parse(server[1]));
            stream = new BufferedStream(connection.GetStream());
        }

        /// <summary>
        /// Stores the value's assembly-qualified type name and, after a line break, its JSON text,
        /// so that it reads back as the type it was stored as.
        /// </summary>
        public bool Store(StoreMode mode, string key, object value)
        {
            var type = value.GetType();
            var data = Encoding.UTF8.GetBytes(type.AssemblyQualifiedName + "\n" + JsonSerializer.Serialize(value, type));
            Send(string.Format("{0} {1} 0 0 {2}\r\n", mode.ToString().ToLowerInvariant(), key, data.Length), data);
            return ReadLine() == "STORED";
        }

        public bool TryGet(string key, out object value)
        {
            value = null;
            Send("get " + key + "\r\n");
            var header = ReadLine().Split(' ');
            if (header[0] != "VALUE")
            {
                return false;
            }

            // The data block ends with \r\n, and the reply with END.
            var data = new byte[int.Parse(header[3]) + 2];
            stream.ReadExactly(data);
            ReadLine();
            var text = Encoding.UTF8.GetString(data, 0, data.Length - 2);
            var typeEnd = text.IndexOf('\n');
            value = JsonSerializer.Deserialize(text.Substring(typeEnd + 1), Type.GetType(text.Substring(0, typeEnd), true));
            return true;
        }

        public T Get<T>(string key)
        {
            object value;
            return TryGet(key, out value) ? (T)value : default(T);
        }

        public bool Remove(string key)
        {
            Send("delete " + key + "\r\n");
            return ReadLine() == "DELETED";
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        private void Send(string command, byte[] data = null)
        {
            var bytes = Encoding.UTF8.GetBytes(command);
            stream.Write(bytes, 0, bytes.Length);
            if (data != null)
            {
                stream.Write(data, 0, data.Length);
                stream.Write(new byte[] { 13, 10 }, 0, 2);
            }

            stream.Flush();
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            int next;
            while ((next = stream.ReadByte()) != '\n')
            {
                if (next < 0)
                {
                    throw new IOException("The memcached server closed the connection.");
                }

                line.Append((char)next);
            }

            return line.ToString().TrimEnd('\r');
        }
    }
}
