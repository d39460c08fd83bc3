/*
 * Base for view models that holds a loading flag and an error and success message pair as
 * observable properties. RunAsync wraps an async action: it raises the flag for the action's
 * duration, clears old messages first, and turns any exception into the error message instead of
 * letting it propagate.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EBD_Ixvito.ViewModels;

public partial class BaseViewModel : ObservableObject
{
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _successMessage = "";

    /// <summary>
    /// Runs on the WPF UI thread so callers on background continuations can set messages; setting
    /// one message always blanks the other.
    /// </summary>
    protected void SetError(string msg) => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        ErrorMessage = msg;
        SuccessMessage = "";
    });

    protected void SetSuccess(string msg) => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        SuccessMessage = msg;
        ErrorMessage = "";
    });

    protected void ClearMessages() { ErrorMessage = ""; SuccessMessage = ""; }

    protected async Task RunAsync(Func<Task> action)
    {
        try
        {
            IsLoading = true;
            ClearMessages();
            await action();
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected async Task<T?> RunAsync<T>(Func<Task<T>> action)
    {
        try
        {
            IsLoading = true;
            ClearMessages();
            return await action();
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
            return default;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
