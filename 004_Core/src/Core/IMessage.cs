namespace DorlaLix.Core
{
    /// <summary>Marks a class MessageCodec may put on the wire; its type name is the message's tag.</summary>
    public interface IMessage
    {
    }
}
