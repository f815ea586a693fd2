/*
 * Offsets and lengths for the sequence layer: the sequence number is inserted at byte 4 of an
 * outgoing command, and replies start with a 4-byte type tag, then 4-byte sequence, sub type and
 * status fields.
 */
namespace CalroVex.CommsSequence
{
    public static class SequenceConstants
    {
        public const byte MsgDataSeqOffset = 4;
        public const byte ContextStartOffset = 0;

        public const byte ContextTypeLength = 4;
        public const byte ContextSequenceLength = 4;
        public const byte ContextSubTypeLength = 4;
        public const byte ContextStatusCodeLength = 4;
     }
}
