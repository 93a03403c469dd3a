/*
 * A blocking byte queue built from three fixed 1024-byte arrays used as a ring, holding at most
 * 3072 unread bytes. Write copies incoming bytes at the write position and moves to the next array
 * when one fills. It bumps _bufferWrap when the write index comes back to 0, and Read lowers it
 * when the read index does. GetNumBytesAvailable works out the unread count from the two
 * index/offset pairs plus that counter. Read waits on an AutoResetEvent that Write sets after each
 * accepted write, and it loops until the requested count has been copied.
 */
using System;

namespace PRIVIVAN.DNL2.Core.Data
{
    /// <summary>
    /// Ring of three 1024-byte buffers; Write fills at the write index/offset, Read drains from the
    /// read index/offset. A Write that does not fit in the space left by unread bytes is dropped.
    /// </summary>
    public class BufferedData
    {
        /// <summary>
        /// Total capacity is INBUFFER_COUNT * INBUFFER_SIZE = 3072 bytes, which Write checks before
        /// copying.
        /// </summary>
        const int INBUFFER_COUNT = 3;
        const int INBUFFER_SIZE = 1024;
        byte[][] _inBuffers;

        /// <summary>
        /// Write position: which array is being filled and the next free byte in it.
        /// </summary>
        int _inBuffersIndex;
        int _inBufferOffset;
        int _inBufferSize; // seezes this is a fixed value should just be in constant...

        /// <summary>
        /// Read position, the counterpart of the write position; equal positions with _bufferWrap
        /// at 0 mean the queue is empty.
        /// </summary>
        int _inBuffersIndexR;
        int _inBuffersOffsetR;

        // need to ensure if we have new data we havent' wrappd around buffer
        int _bufferWrap = 0;

        /// <summary>
        /// Auto-reset, so each Set lets one blocked WaitOne in Read continue before the event
        /// closes again.
        /// </summary>
        System.Threading.AutoResetEvent _readEvent;
        /// <summary>
        /// Guards every change to the read and write positions and to _bufferWrap.
        /// </summary>
        object _lock;

        public BufferedData()
        {
            _inBuffers = new byte[INBUFFER_COUNT][];
            for (int loop = 0; loop < INBUFFER_COUNT; loop++)
                _inBuffers[loop] = new byte[INBUFFER_SIZE];

            _inBuffersIndex = 0;
            _inBufferOffset = 0;
            _inBufferSize = INBUFFER_SIZE;

            _inBuffersIndexR = 0;
            _inBuffersOffsetR = 0;

            _readEvent = new System.Threading.AutoResetEvent(false);
            _lock = new object();
        }

        /// <summary>
        /// Callers hold _lock. With no wrap, write index 2 offset 100 and read index 0 offset 1000
        /// give 2 * 1024 - 1000 + 100 = 1148 (24 + 1024 + 100). After a wrap, write 0/50 and read
        /// 2/1000 give (3 - 2 + 0) * 1024 - 1000 + 50 = 74.
        /// </summary>
        private int GetNumBytesAvailable()
        {
            // could be spanning more than 2 buffers...
            int totalAvailableBuffers = 0;
            int numBytesAvailable = 0;

            // should jsut be checking buffer index....
            if (_bufferWrap == 1)
                totalAvailableBuffers = INBUFFER_COUNT - _inBuffersIndexR + _inBuffersIndex;
            else
                totalAvailableBuffers = _inBuffersIndex - _inBuffersIndexR;

            // With zero whole arrays between the positions, the unread bytes lie inside one array.
            if (totalAvailableBuffers > 0)
                numBytesAvailable = totalAvailableBuffers * INBUFFER_SIZE - _inBuffersOffsetR + _inBufferOffset;
            else
                numBytesAvailable = _inBufferOffset - _inBuffersOffsetR;

            return numBytesAvailable;
        }

        /// <summary>
        /// Blocks until numBytes bytes have been copied into a new array, so a request larger than
        /// what ever arrives waits indefinitely.
        /// </summary>
        public byte[] Read(int numBytes)
        {
            int needBytes = numBytes;
            int location = 0;
            byte[] dataRequest = new byte[numBytes];
            do
            {
                // if there's data available 
                if (!(((_inBuffersIndex == _inBuffersIndexR) && (_inBufferOffset == _inBuffersOffsetR) && _bufferWrap == 0)))
                {
                    lock (_lock)
                    {
                        location = numBytes - needBytes;
                        // Takes the single-copy path when the rest of the current read array
                        // covers what is wanted, or everything that is available.
                        if (_inBuffers[_inBuffersIndexR].Length - _inBuffersOffsetR >= Math.Min(needBytes, GetNumBytesAvailable()))
                        {
                            // Copies min(needBytes, available); when less is available, the loop
                            // comes back for the rest.
                            int amount = GetNumBytesAvailable() > needBytes ? needBytes : GetNumBytesAvailable();
                            Array.Copy(_inBuffers[_inBuffersIndexR], _inBuffersOffsetR, dataRequest, location, amount);
                            _inBuffersOffsetR += amount;
                            needBytes -= amount;
                            if (_inBuffersOffsetR >= _inBuffers[_inBuffersIndexR].Length)
                            {
                                _inBuffersOffsetR = 0;
                                _inBuffersIndexR = ((_inBuffersIndexR + 1) < _inBuffers.Length) ? _inBuffersIndexR + 1 : 0;

                                if (_inBuffersIndexR == 0)
                                    _bufferWrap--;
                            }
                        }
                        else
                        {
                            // The wanted bytes cross the end of the read array. With offset 1000,
                            // need 100 and 200 available, it copies 24 bytes, advances to the next
                            // array, then copies min(1024, 76, 176) = 76.
                            int amount = _inBufferSize - _inBuffersOffsetR;
                            Array.Copy(_inBuffers[_inBuffersIndexR], _inBuffersOffsetR, dataRequest, location, amount);
                            _inBuffersOffsetR = 0;
                            _inBuffersIndexR = ((_inBuffersIndexR + 1) < _inBuffers.Length) ? _inBuffersIndexR + 1 : 0;

                            if (_inBuffersIndexR == 0)
                                _bufferWrap--;
                            needBytes -= amount;
                            location += amount;
                            amount = Math.Min(_inBufferSize, GetNumBytesAvailable() > needBytes ? needBytes : GetNumBytesAvailable());
                            Array.Copy(_inBuffers[_inBuffersIndexR], _inBuffersOffsetR, dataRequest, location, amount);
                            _inBuffersOffsetR += amount;
                            needBytes -= amount; // whatever was left over...
                            if (_inBuffersOffsetR >= _inBuffers[_inBuffersIndexR].Length)
                            {
                                _inBuffersOffsetR = 0;
                                _inBuffersIndexR = ((_inBuffersIndexR + 1) < _inBuffers.Length) ? _inBuffersIndexR + 1 : 0;

                                if (_inBuffersIndexR == 0)
                                    _bufferWrap--;
                            }
                        }
                    }
                }
                else
                {
                    // Sleeps until the next successful Write; the loop then checks for data again.
                    _readEvent.WaitOne();
                }
            }
            while (needBytes != 0);

            return dataRequest;
        }

        public void Write(byte[] data)
        {
            // Decides whether the data fits in the current array. At offset 1000, 24 bytes fill it
            // exactly (maxBytes = 24) and 100 bytes are split (maxBytes = 24).
            int maxBytes = (_inBufferOffset + data.Length) < _inBufferSize ? data.Length : (_inBufferSize - _inBufferOffset);
            lock (_lock)
            {
                // Rejected data is neither copied nor signalled, and the caller gets no
                // indication; for example, 3000 unread bytes plus 100 new ones exceed 3072.
                if (GetNumBytesAvailable() + data.Length > INBUFFER_COUNT * INBUFFER_SIZE)
                    return;
                if (maxBytes == data.Length)
                {
                    Array.Copy(data, 0, _inBuffers[_inBuffersIndex], _inBufferOffset, data.Length);
                    _inBufferOffset += data.Length;
                    if (_inBufferOffset >= (_inBuffers[_inBuffersIndex].Length))
                    {
                        _inBufferOffset = 0;
                        _inBuffersIndex = ((_inBuffersIndex + 1) < _inBuffers.Length) ? _inBuffersIndex + 1 : 0;

                        if (_inBuffersIndex == 0)
                            _bufferWrap++;
                    }
                }
                else
                {
                    // Split write: fill the current array, advance (maybe wrapping), then put the
                    // remainder at offset 0 of the next array.
                    int spaceLeft = _inBufferSize - _inBufferOffset;
                    Array.Copy(data, 0, _inBuffers[_inBuffersIndex], _inBufferOffset, spaceLeft);
                    _inBufferOffset = 0;
                    _inBuffersIndex = ((_inBuffersIndex + 1) < _inBuffers.Length) ? _inBuffersIndex + 1 : 0;

                    if (_inBuffersIndex == 0)
                        _bufferWrap++;

                    Array.Copy(data, spaceLeft, _inBuffers[_inBuffersIndex], _inBufferOffset, data.Length - spaceLeft);
                    _inBufferOffset += data.Length - spaceLeft;
                }
                // kind of backwards, everytime we write something, all waiting reads should be allowed to continue...
                _readEvent.Set();
            }
        }
    }
}
