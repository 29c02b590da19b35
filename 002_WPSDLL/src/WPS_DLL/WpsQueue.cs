using System;

namespace WPS_DLL
{
    /// <summary>
    /// Byte FIFO on a ring buffer (RtlStreamHandler fills it from the input pipe)
    /// </summary>
    public class WpsQueue
    {
        private byte[] buffer;
        private int head;
        public int Count { get; private set; }

        public WpsQueue(int capacity)
        {
            buffer = new byte[capacity];
        }

        public void Enqueue(byte data)
        {
            Enqueue(new[] { data }, 0, 1);
        }

        public void Enqueue(byte[] data, int offset, int count)
        {
            if (Count + count > buffer.Length)
            {
                var grown = new byte[Math.Max(buffer.Length * 2, Count + count)];
                int kept = Count;
                Dequeue(grown, 0, kept);
                (buffer, head, Count) = (grown, 0, kept);
            }
            for (int i = 0; i < count; i++)
                buffer[(head + Count + i) % buffer.Length] = data[offset + i];
            Count += count;
        }

        public byte Dequeue()
        {
            var data = Peek();
            head = (head + 1) % buffer.Length;
            Count--;
            return data;
        }

        public void Dequeue(byte[] data, int index, int count)
        {
            if (count > Count)
                throw new InvalidOperationException("Queue empty.");
            for (int i = 0; i < count; i++)
                data[index + i] = buffer[(head + i) % buffer.Length];
            head = (head + count) % buffer.Length;
            Count -= count;
        }

        public byte Peek()
        {
            if (Count <= 0)
                throw new InvalidOperationException("Queue empty.");
            return buffer[head];
        }
    }
}
