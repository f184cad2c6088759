namespace VelneLix.App.ViewModels;

/// <summary>A sidebar page. MainViewModel calls <see cref="OnShown"/> each time it navigates to it.</summary>
public interface IPage
{
    void OnShown();
}
