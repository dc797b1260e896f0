/*
 * Declares paper operations: fetch by id, add, edit by id, and link an existing paper to a person
 * by their two ids. Each write returns a ResponseDetailDTO.
 */
using System.Net.Http.Json;
using MelviLin.Models;
using TalviLix.Models.User;
using System.Threading;
using System.Threading.Tasks;

namespace MiriMex.Authenticator.Client;
public interface IPaperService
{
    Task<PaperDTO> GetPaperById(int id, CancellationToken cancellationToken = default);

    Task<ResponseDetailDTO> AddPaper(PaperDTO paperDto, CancellationToken cancellationToken = default);

    Task<ResponseDetailDTO> EditPaper(int id, PaperDTO paperDto, CancellationToken cancellationToken = default);

    Task<ResponseDetailDTO> AddPersonPaper(int personId, int paperId, CancellationToken cancellationToken = default);
}
