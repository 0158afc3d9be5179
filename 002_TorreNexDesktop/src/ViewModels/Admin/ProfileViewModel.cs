/*
 * Loads the business profile and the signed-in user's account for a workspace page, and re-raises
 * the title, subtitle and label bindings whenever the display language changes. Each load opens
 * its own database context and disposes it when the method returns.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Desktop.ViewModels;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Admin;

public sealed partial class ProfileViewModel : ObservableObject, IWorkspacePage
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILanguageService _languageService;

    [ObservableProperty]
    private BusinessProfile? business;

    [ObservableProperty]
    private UserAccount? user;

    public string Title => _languageService.Translate("Business Profile");
    public string Subtitle => _languageService.Translate("Manage your business and account information");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();

    public ProfileViewModel(
        IDbContextFactory<AppDbContext> dbFactory,
        ICurrentUserService currentUserService,
        ILanguageService languageService)
    {
        _dbFactory = dbFactory;
        _currentUserService = currentUserService;
        _languageService = languageService;

        // The getters translate on every read, so raising change notifications is enough to make
        // bound views fetch text in the new language.
        _languageService.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(Labels));
        };
    }

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        
        // With no ordering, this takes whichever profile the database returns first, or null when
        // the table is empty.
        Business = await db.BusinessProfiles.FirstOrDefaultAsync(cancellationToken);
        
        // With no signed-in user, User keeps its previous value, which is null on a first load.
        if (_currentUserService.UserId.HasValue)
        {
            User = await db.UserAccounts.FirstOrDefaultAsync(x => x.Id == _currentUserService.UserId.Value, cancellationToken);
        }
    }
}
