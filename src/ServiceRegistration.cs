/*
 * Registers the whole business layer in dependency injection: a SQLite PrmsDbContext, the HTTP
 * context accessor, Hangfire with in-memory storage and a processing server, shared utilities,
 * then repositories and services. Most entries are scoped, so they live as long as one request or
 * one created scope and share that scope's PrmsDbContext. Four repositories are registered once as
 * their concrete class, and both their user and admin interfaces resolve to that one instance per
 * scope. A few helpers are singletons shared by every scope. PasswordEncryption, also defined
 * here, exposes the static PasswordConfigurations.Hash through the injectable IPasswordEncryption.
 */
using BusinessLayer.Services.AdminServices.AdminAuthServices;
using BusinessLayer.Services.AdminServices.AdminDashboardServices;
using BusinessLayer.Services.AdminServices.AdminMembershipServices;
using BusinessLayer.Services.AdminServices.AdminPaymentsServices;
using BusinessLayer.Services.AdminServices.AdminProfileServices;
using BusinessLayer.Services.AdminServices.AdminRoleServices;
using BusinessLayer.Services.AdminServices.AdminStaffServices;
using BusinessLayer.Services.AdminServices.AdminStripeServices;
using BusinessLayer.Services.AdminServices.AdminSubscriberServices;
using BusinessLayer.Services.AuthServices;
using BusinessLayer.Services.BillingServices;
using BusinessLayer.Services.CoverTemplateService;
using BusinessLayer.Services.DashboardServices;
using BusinessLayer.Services.DownloadServices;
using BusinessLayer.Services.FileServices;
using BusinessLayer.Services.FinalizedDocumentsServices;
using BusinessLayer.Services.MarketingLibraryServices;
using BusinessLayer.Services.PlaceHolderServices;
using BusinessLayer.Services.PoliceTempalteServices;
using BusinessLayer.Services.PoliceTemplateServices;
using BusinessLayer.Services.ProfileServices;
using BusinessLayer.Services.ReportServices;
using BusinessLayer.Services.RoleServices;
using BusinessLayer.Services.SearchCaseServices;
using BusinessLayer.Services.StaffServices;
using BusinessLayer.Services.UserServices;
using DataLayer.EmailConfigurations;
using DataLayer.Repository.AdminRepo.AdminAuthRepo;
using DataLayer.Repository.AdminRepo.AdminDashboardRepo;
using DataLayer.Repository.AdminRepo.AdminMembershipRepo;
using DataLayer.Repository.AdminRepo.AdminPaymentsRepo;
using DataLayer.Repository.AdminRepo.AdminProfileRepo;
using DataLayer.Repository.AdminRepo.AdminRoleRepo;
using DataLayer.Repository.AdminRepo.AdminStaffRepo;
using DataLayer.Repository.AdminRepo.AdminStripeRepo;
using DataLayer.Repository.AdminRepo.AdminSubscriberRepo;
using DataLayer.Repository.AuthRepo;
using DataLayer.Repository.BillingRepo;
using DataLayer.Repository.CoverTemplateRepo;
using DataLayer.Repository.DashboardRepo;
using DataLayer.Repository.DownloadRepo;
using DataLayer.Repository.FileRepo;
using DataLayer.Repository.FinalizedDocumentsRepo;
using DataLayer.Repository.MarketingLbraryRepo;
using DataLayer.Repository.PlaceHolderRepo;
using DataLayer.Repository.PoliceTemplateRepo;
using DataLayer.Repository.ProfileRepo;
using DataLayer.Repository.ReportRepo;
using DataLayer.Repository.RoleRepo;
using DataLayer.Repository.SearchCaseRepo;
using DataLayer.Repository.StaffRepo;
using DataLayer.Repository.UserRepo;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models.PrmsPrmsDbContext;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessLayer
{
    /// <summary>
    /// Holds only the AddBusinessLayer extension, called on IServiceCollection before the host is
    /// built.
    /// </summary>
    public static class ServiceRegistration
    {
        // Puts every service, repository and utility of the library into DI, with the SQLite
        // database from ConnectionStrings:Default and Hangfire on in-memory storage.
        public static IServiceCollection AddBusinessLayer(this IServiceCollection services, IConfiguration config)
        {
            services.AddDbContext<PrmsDbContext>(o => o.UseSqlite(config.GetConnectionString("Default")));
            services.AddHttpContextAccessor();
            // With in-memory storage, queued and scheduled Hangfire jobs exist only inside this
            // process and are lost when it exits.
            services.AddHangfire(c => c.UseInMemoryStorage());
            // The server is a hosted service, so background jobs start running only after the host
            // is started.
            services.AddHangfireServer();

            services.AddScoped<IJwtToken, JwtToken>();
            // Singletons are created once from the root provider, so ObjectStorageService and
            // PasswordEncryption must not depend on scoped services such as PrmsDbContext.
            services.AddSingleton<IObjectStorageService, ObjectStorageService>();
            services.AddScoped<IEmailServices, EmailServices>();
            // Text messages go to Stubs.Sms.LogSmsService, which writes each message to the log
            // and reports success without sending it.
            services.AddScoped<ISmsService, Stubs.Sms.LogSmsService>();
            services.AddSingleton<IPasswordEncryption, PasswordEncryption>();

            // AuthRepository is registered as itself and both its interfaces resolve to it through
            // a factory, so within one scope the user and admin side use the same instance;
            // registering each interface with its own implementation type would create two
            // separate instances per scope.
            services.AddScoped<AuthRepository>();
            services.AddScoped<IAuthRepository>(s => s.GetRequiredService<AuthRepository>());
            services.AddScoped<IAdminAuthRepository>(s => s.GetRequiredService<AuthRepository>());
            // Same pattern as AuthRepository: one ProfileRepository per scope behind both the user
            // and admin profile interfaces.
            services.AddScoped<ProfileRepository>();
            services.AddScoped<IProfileRepository>(s => s.GetRequiredService<ProfileRepository>());
            services.AddScoped<IAdminProfileRepository>(s => s.GetRequiredService<ProfileRepository>());
            // Same pattern: one RoleRepository per scope behind both role interfaces.
            services.AddScoped<RoleRepository>();
            services.AddScoped<IRoleRepository>(s => s.GetRequiredService<RoleRepository>());
            services.AddScoped<IAdminRoleRepository>(s => s.GetRequiredService<RoleRepository>());
            // Same pattern: one StaffRepository per scope behind both staff interfaces.
            services.AddScoped<StaffRepository>();
            services.AddScoped<IStaffRepository>(s => s.GetRequiredService<StaffRepository>());
            services.AddScoped<IAdminStaffRepository>(s => s.GetRequiredService<StaffRepository>());
            // The remaining repositories map one interface to one class each, so every interface
            // gets its own scoped instance.
            services.AddScoped<IAdminSubscriberRepository, AdminSubscriberRepository>();
            services.AddScoped<IAdminMembershipRepository, AdminMembershipRepository>();
            services.AddScoped<IAdminStripeRepository, AdminStripeRepository>();
            services.AddScoped<IAdminPaymentsRepository, AdminPaymentsRepository>();
            services.AddScoped<IBillingRepository, BillingRepository>();
            services.AddScoped<IPlaceHolderRepository, PlaceHolderRepository>();
            services.AddScoped<IPoliceTemplateRepository, PoliceTemplateRepository>();
            services.AddScoped<ICoverTemplateRepository, CoverTemplateRepository>();
            services.AddScoped<IMarketingLbraryRepository, MarketingLbraryRepository>();
            services.AddScoped<IReportRepository, ReportRepository>();
            services.AddScoped<IFileRepo, FileRepo>();
            services.AddScoped<IDownloadRepository, DownloadRepository>();
            services.AddScoped<IFinalizedDocumentsRepo, FinalizedDocumentsRepo>();
            services.AddScoped<ISearchCaseRepo, SearchCaseRepo>();
            services.AddScoped<IDashboardRepository, DashboardRepository>();
            services.AddScoped<IAdminDashboardRepository, AdminDashboardRepository>();
            services.AddScoped<IUserRepository, UserRepository>();

            // Services are scoped like the repositories they use; a scoped service must not be
            // injected into any of the singletons registered here.
            services.AddScoped<IAuthservice, AuthService>();
            services.AddScoped<IAdminAuthService, AdminAuthService>();
            services.AddScoped<IProfileService, ProfileService>();
            services.AddScoped<IAdminProfileService, AdminProfileService>();
            services.AddScoped<IRoleService, RoleService>();
            services.AddScoped<IAdminRoleService, AdminRoleService>();
            services.AddScoped<IStaffService, StaffService>();
            services.AddScoped<IAdminStaffService, AdminStaffService>();
            services.AddScoped<IAdminSubscriberService, AdminSubscriberService>();
            services.AddScoped<IAdminMembeshipService, AdminMembershipService>();
            services.AddScoped<IAdminStripeService, AdminStripeService>();
            services.AddScoped<IAdminPaymentsService, AdminPaymentsService>();
            services.AddScoped<IBillingService, BillingService>();
            services.AddScoped<IPlaceHolderService, PlaceHolderService>();
            services.AddScoped<IPoliceTemplateService, PoliceTemplateService>();
            services.AddScoped<ICoverTemplateService, CoverTemplateService>();
            services.AddScoped<IMarketingLbraryService, MarketingLbraryService>();
            // ReportService, DashboardReportService and the two report generators are named with
            // their namespace BusinessLayer.Services.ReportService, which is not imported in this
            // file.
            services.AddScoped<IReportService, Services.ReportService.ReportService>();
            services.AddScoped<IFileService, FileService>();
            services.AddScoped<IDownloadService, DownloadService>();
            services.AddScoped<IFinalizedDocumentsService, FinalizedDocumentsService>();
            services.AddScoped<ISearchCaseService, SearchCaseService>();
            services.AddScoped<IDashboardService, DashboardService>();
            services.AddScoped<IAdminDashboardService, AdminDashboardService>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<Services.ReportService.IDashboardReportService, Services.ReportService.DashboardReportService>();

            // These three are singletons: one instance is shared by every scope for the
            // application's lifetime, so any state they keep is shared across requests and they
            // must not take scoped dependencies.
            services.AddSingleton<FirmStatsService>();
            services.AddSingleton<FirmUsersService>();
            services.AddSingleton<RevenueChartService>();
            // Registered without an interface, so consumers must ask for the concrete generator
            // class.
            services.AddScoped<Services.ReportService.PdfReportGenerator>();
            services.AddScoped<Services.ReportService.CsvReportGenerator>();
            // Returns the same collection so further registrations can be chained.
            return services;
        }
    }

    /// <summary>
    /// Has no fields, so one instance can serve every caller; it only forwards to the static
    /// PasswordConfigurations.Hash.
    /// </summary>
    public class PasswordEncryption : IPasswordEncryption
    {
        public string Hash(string plainText)
        {
            return PasswordConfigurations.Hash(plainText);
        }
    }
}
