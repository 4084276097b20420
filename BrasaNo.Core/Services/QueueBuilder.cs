using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Core.Services;

/// <summary>
/// Gera os itens de fila persistente distribuindo cada grupo ativo em uma conteúdo
/// conforme a estratégia de rotação escolhida.
/// </summary>
public sealed class QueueBuilder
{
    private readonly IQueueRepository _queueRepo;

    public QueueBuilder(IQueueRepository queueRepo)
    {
        _queueRepo = queueRepo;
    }

    /// <summary>
    /// Returns the number of items queued. When either list is empty, nothing is inserted and the
    /// result is 0. A rotation other than the two handled also queues nothing. Groups are used as
    /// given, with no filtering by Ativo or Status here.
    /// </summary>
    public async Task<int> BuildAsync(Campaign campaign, IReadOnlyList<GroupInfo> groups, IReadOnlyList<Content> contents, ContentRotation rotation)
    {
        if (groups.Count == 0 || contents.Count == 0) return 0;
        var items = new List<QueueItem>();

        switch (rotation)
        {
            // This gives groups × contents items, e.g. 3 groups and 2 contents make 6.
            case ContentRotation.Fixa:
                // Cada grupo recebe TODAS as conteúdos (primeiro passo = 1ª conteúdo, segundo = 2ª...)
                foreach (var g in groups)
                {
                    foreach (var c in contents)
                    {
                        var key = DedupKeyGenerator.Generate(campaign.Id, g.Id, c.Id);
                        items.Add(new QueueItem { CampaignId = campaign.Id, GroupId = g.Id, ContentId = c.Id, DedupKey = key, Estado = QueueItemState.Pendente });
                    }
                }
                break;

            // Each group gets one content: contents A,B over groups g1,g2,g3 give A,B,A. The
            // counter restarts on every call, so a rebuild starts again at the first content.
            case ContentRotation.Alternada:
                // Round-robin: cada grupo recebe uma conteúdo por vez, ciclicamente
                var counter = 0;
                foreach (var g in groups)
                {
                    var content = contents[counter % contents.Count];
                    var key = DedupKeyGenerator.Generate(campaign.Id, g.Id, content.Id);
                    items.Add(new QueueItem { CampaignId = campaign.Id, GroupId = g.Id, ContentId = content.Id, DedupKey = key, Estado = QueueItemState.Pendente });
                    counter++;
                }
                break;
        }

        if (items.Count > 0)
            await _queueRepo.InsertBulkAsync(items);

        return items.Count;
    }
}
