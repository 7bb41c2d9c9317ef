/*
 * Claims due incoming messages for one worker.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melteria.Integration.Inbound;

public interface IIncomingMessageClaimer
{
    Task<List<IncomingMessageEntity>> ClaimAsync(DateTime now, string lockedBy);
}
