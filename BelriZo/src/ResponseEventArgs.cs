/*
 * Event data that carries one Response, which is set only by the constructor.
 */
using System;

namespace BelriZo
{
    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(Response response)
        {
            Response = response;
        }

        public Response Response { get; private set; }
    }
}
