/*
 * Ring buffer holding the latest samples of three channels in separate arrays, filled by Append
 * from interleaved shorts and read newest-last by the CopyLatest overloads. Every member that
 * touches the arrays or counters locks one private object, so appends and copies on different
 * threads see a consistent head and count. _head is the next write slot, and _count grows to
 * capacity and then stays there as the oldest samples are overwritten. _totalSamples counts every
 * appended sample and Clear leaves it alone, so SpectrumView can compare it between calls to
 * detect new data.
 */
using System;

namespace Collect
{
    // 固定容量的环形缓冲区，以 X/Y/Z 三个独立数组存放原始采样
    public sealed class WaveformBuffer
    {
        private readonly float[] _x;
        private readonly float[] _y;
        private readonly float[] _z;
        private int _head;
        private int _count;
        private long _totalSamples;
        private readonly object _sync = new object();

        public WaveformBuffer(int capacity)
        {
            // Capacities below 1024 are raised to 1024.
            if (capacity < 1024) { capacity = 1024; }
            _x = new float[capacity];
            _y = new float[capacity];
            _z = new float[capacity];
        }

        public int Capacity { get { return _x.Length; } }

        public int Count
        {
            get { lock (_sync) { return _count; } }
        }

        public long TotalSamples
        {
            get { lock (_sync) { return _totalSamples; } }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _head = 0;
                _count = 0;
            }
        }

        // interleaved 为连续的 x0,y0,z0,x1,y1,z1 ...
        public void Append(short[] interleaved, int lengthShorts)
        {
            if (interleaved == null || lengthShorts <= 0)
            {
                return;
            }
            // A trailing partial triple is ignored, e.g. 10 shorts give 3 samples.
            int n = lengthShorts / 3;
            lock (_sync)
            {
                int capacity = _x.Length;
                _totalSamples += n;
                for (int i = 0; i < n; i++)
                {
                    int p = i * 3;
                    _x[_head] = interleaved[p];
                    _y[_head] = interleaved[p + 1];
                    _z[_head] = interleaved[p + 2];
                    _head++;
                    // Wrapping means that, once full, each write overwrites the oldest sample.
                    if (_head >= capacity)
                    {
                        _head = 0;
                    }
                    if (_count < capacity)
                    {
                        _count++;
                    }
                }
            }
        }

        // 拷贝最新的 maxSamples 个样本（按时间从旧到新写入 dx/dy/dz）
        // 目标数组不够长时以最短的一个为准，绝不越界
        public int CopyLatest(int maxSamples, float[] dx, float[] dy, float[] dz)
        {
            lock (_sync)
            {
                // Asking for more than is buffered returns only what exists, and an empty buffer
                // returns 0.
                int n = Math.Min(maxSamples, _count);
                if (n <= 0) { return 0; }
                if (dx.Length < n || dy.Length < n || dz.Length < n)
                {
                    n = Math.Min(n, Math.Min(dx.Length, Math.Min(dy.Length, dz.Length)));
                }
                // The oldest wanted sample sits n slots before _head, wrapping: capacity 1024,
                // head 100, n 300 gives start 824, so 824..1023 and then 0..99 are copied.
                int start = _head - n;
                if (start < 0) { start += _x.Length; }

                CopyRing(_x, start, n, dx);
                CopyRing(_y, start, n, dy);
                CopyRing(_z, start, n, dz);
                return n;
            }
        }

        private void CopyRing(float[] src, int start, int n, float[] dst)
        {
            // firstPart runs to the end of the array, and any remainder continues from index 0
            // into the rest of dst.
            int firstPart = Math.Min(n, src.Length - start);
            Array.Copy(src, start, dst, 0, firstPart);
            if (firstPart < n)
            {
                Array.Copy(src, 0, dst, firstPart, n - firstPart);
            }
        }

        // 只取单个分量最新 N 个（用于频谱分析）
        public int CopyLatest(int channel, int maxSamples, float[] dest)
        {
            lock (_sync)
            {
                // Any channel other than 1 or 2 reads X.
                float[] src = channel == 1 ? _y : (channel == 2 ? _z : _x);
                int n = Math.Min(maxSamples, _count);
                if (n <= 0) { return 0; }
                // The count is cut to the destination length, so a short array gets fewer samples,
                // and the return value tells the caller how many were copied.
                if (dest.Length < n) { n = dest.Length; }
                int start = _head - n;
                if (start < 0) { start += src.Length; }
                CopyRing(src, start, n, dest);
                return n;
            }
        }
    }
}
