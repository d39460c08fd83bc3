/*
 * Contract for anything that can reload its data asynchronously through one awaited call.
 */
namespace EBD_Ixvito.Services;

public interface IRefreshable
{
    Task RefreshAsync();
}
