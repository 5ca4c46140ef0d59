using System;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// What one DNS reply says about the question it was meant to answer.
    /// </summary>
    public enum DnsAnswerKind
    {
        /// <summary>Too short or inconsistent to be read as a DNS reply.</summary>
        Malformed = 0,

        /// <summary>A successful reply carrying at least one answer record.</summary>
        Answer,

        /// <summary>The reply had the truncation flag set: the answer did not fit.</summary>
        Truncated,

        /// <summary>The name does not exist (NXDOMAIN), or it exists without a record of the type asked.</summary>
        Negative,

        /// <summary>The server replied with an error code such as SERVFAIL or REFUSED.</summary>
        ServerFailure,

        /// <summary>Not a reply to the question that was asked: a query, another opcode, or another question.</summary>
        WrongResponse,

        /// <summary>A reply carrying another exchange's identifier.</summary>
        WrongIdentifier,
    }

    /// <summary>
    /// The minimal DNS wire format a resolver probe needs: one fixed question, and the checks that
    /// tell whether a reply answers it.
    /// </summary>
    /// <remarks>
    /// The question is an A record for example.com in class IN with recursion desired: a 12-byte
    /// header and a 17-byte question, 29 bytes in all. Any recursive resolver can answer it, and
    /// it names nothing about the user.
    /// </remarks>
    public static class DnsMessage
    {
        private const int HeaderLength = 12;

        /// <summary>QNAME example.com, QTYPE A (1), QCLASS IN (1).</summary>
        private static readonly byte[] Question =
        {
            7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e',
            3, (byte)'c', (byte)'o', (byte)'m',
            0,
            0, 1,
            0, 1,
        };

        /// <summary>The query with the given identifier, ready to send as one UDP payload.</summary>
        public static byte[] CreateQuery(ushort id)
        {
            var query = new byte[HeaderLength + Question.Length];
            // Identifier big-endian; flags 0x0100 (a standard query with recursion desired);
            // one question, no other records.
            query[0] = (byte)(id >> 8);
            query[1] = (byte)id;
            query[2] = 0x01;
            query[3] = 0x00;
            query[5] = 1;
            Buffer.BlockCopy(Question, 0, query, HeaderLength, Question.Length);
            return query;
        }

        /// <summary>
        /// Reads the reply held in <paramref name="count"/> bytes of the buffer from
        /// <paramref name="offset"/> against the exchange with <paramref name="expectedId"/>.
        /// </summary>
        public static DnsAnswerKind Read(byte[] buffer, int offset, int count, ushort expectedId)
        {
            if (buffer == null || offset < 0 || count < HeaderLength || offset > buffer.Length - count)
            {
                return DnsAnswerKind.Malformed;
            }

            var id = (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
            if (id != expectedId)
            {
                return DnsAnswerKind.WrongIdentifier;
            }

            var flags = buffer[offset + 2];
            // QR must mark a response, and the opcode (bits 3-6) must be a standard query.
            if ((flags & 0x80) == 0 || (flags & 0x78) != 0)
            {
                return DnsAnswerKind.WrongResponse;
            }

            var questions = (buffer[offset + 4] << 8) | buffer[offset + 5];
            if (questions != 1)
            {
                return DnsAnswerKind.WrongResponse;
            }
            if (count < HeaderLength + Question.Length)
            {
                return DnsAnswerKind.Malformed;
            }
            for (var index = 0; index < Question.Length; index++)
            {
                // Names compare without regard to ASCII case; the type and class bytes are not
                // letters, so folding leaves them unchanged.
                if (Fold(buffer[offset + HeaderLength + index]) != Fold(Question[index]))
                {
                    return DnsAnswerKind.WrongResponse;
                }
            }

            if ((flags & 0x02) != 0)
            {
                return DnsAnswerKind.Truncated;
            }

            var responseCode = buffer[offset + 3] & 0x0F;
            var answers = (buffer[offset + 6] << 8) | buffer[offset + 7];
            switch (responseCode)
            {
                case 0:
                    // NOERROR with no answer record is NODATA: the name exists, the record does not.
                    return answers > 0 ? DnsAnswerKind.Answer : DnsAnswerKind.Negative;
                case 3:
                    return DnsAnswerKind.Negative;
                default:
                    return DnsAnswerKind.ServerFailure;
            }
        }

        private static byte Fold(byte value)
        {
            return value >= (byte)'A' && value <= (byte)'Z' ? (byte)(value + 32) : value;
        }
    }
}
