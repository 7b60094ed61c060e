namespace EvteFen
{
    //This class is used for passing received data to application, because SocketReceiveEventArgs 
    //can not be hold (as hardware acceleration is used) 
    public class LightroomMessage
    {
        /// <summary>
        /// Holds the caller's array as given; the caller must not reuse that buffer afterwards.
        /// </summary>
        public readonly byte[] AllData;


        public LightroomMessage(byte[] data)
        {
            AllData = data;
        }
    }
}
