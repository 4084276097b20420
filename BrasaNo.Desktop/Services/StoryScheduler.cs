/*
 * Posts scheduled stories. Once a minute, while the publisher is initialised, it posts every story
 * that is due by the Brasília clock (stories are stored in Brasília time without a zone), and
 * PostOneAsync also serves the "post now" command. Each post's outcome is stored on the story.
 */
using System.Windows.Threading;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;

namespace BrasaNo.Desktop.Services;

public sealed class StoryScheduler
{
    private readonly IStoryRepository _storyRepo;
    private readonly WebViewPublisher _publisher;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, where the browser must be driven.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _posting;

    public event Action? StoriesChanged;

    public StoryScheduler(IStoryRepository storyRepo, WebViewPublisher publisher)
    {
        _storyRepo = storyRepo;
        _publisher = publisher;
    }

    public void Start()
    {
        _timer.Tick += async (_, _) => await PostDueAsync();
        _timer.Start();
    }

    /// <summary>
    /// Skips a tick while an earlier one is still posting.
    /// </summary>
    private async Task PostDueAsync()
    {
        if (_posting || !_publisher.IsInitialized) return;
        _posting = true;
        try
        {
            foreach (var story in await _storyRepo.GetDueAsync(BrazilTime.Now))
                await PostOneAsync(story);
        }
        finally
        {
            _posting = false;
        }
    }

    public async Task<bool> PostOneAsync(StoryItem story)
    {
        await _storyRepo.UpdateStatusAsync(story.Id, StoryStatus.Postando);
        var result = await _publisher.PublishStoryAsync(story.CaminhoImagem, CancellationToken.None);
        if (result.Success)
            await _storyRepo.UpdateStatusAsync(story.Id, StoryStatus.Postado, BrazilTime.Now);
        else
            await _storyRepo.UpdateStatusAsync(story.Id, StoryStatus.Falhou, erro: result.ErrorMessage);
        StoriesChanged?.Invoke();
        return result.Success;
    }
}
