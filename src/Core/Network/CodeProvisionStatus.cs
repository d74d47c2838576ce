/*
 * Stages of the code-based provisioning flow, through activation, expiry or error.
 */
namespace MideVio.Core.Network;

public enum CodeProvisionStatus
{
    Idle, Requesting, Waiting, Verified, Activated, Expired, Cancelled, Error
}
