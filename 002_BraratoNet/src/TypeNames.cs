// Other names the messages read the message-type enum under.
global using PacketType = Brarato.Net.MessageType;
global using NetMessageType = Brarato.Net.MessageType;
global using NetMessage = Brarato.Net.MessageType;
global using MessageKind = Brarato.Net.MessageType;
global using Msg = Brarato.Net.MessageType;
