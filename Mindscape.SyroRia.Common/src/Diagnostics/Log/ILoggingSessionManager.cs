/*
 * Manages diagnostic sessions: it creates, lists, looks up, packages, uploads and deletes them.
 * UploadSessionCommand treats a null GetSession result as not found and reads SessionPackage after
 * ConvertSessionToPackage.
 */
using System;
using System.Collections.Generic;
using Amazon.S3.Model;

namespace Mindscape.SyroRia.Common.Diagnostics.Log
{
    public interface ILoggingSessionManager
    {
        ILoggingSession CreateNewSession(IOutputLogger informationOutputLogger);
        IList<SessionDetail> ListSessions();
        SessionDetail GetSession(string sessionIdOrIndex);
        void ConvertSessionToPackage(SessionDetail session);

        void DeleteSession(SessionDetail session);
        void UploadSession(SessionDetail session);
        void UploadSession(SessionDetail session, Action<TransferProgressArgs> progressFunc);
    }
}
