using IdentityServer4.Services;
using IdentityServer4.Stores;
using IdentityServer4.Validation;

// The services that Startup hands to the sign-in service. That service is a stand-in that issues no
// tokens (stubs/IdentityServer4), so nothing calls into them: they hold no members yet.
namespace PELDEBEX.ServerCluster.Permission
{
    public interface IEncryptService { }
    public class EncryptService : IEncryptService { }

    public interface ISystemUserService { }
    public class SystemUserService : ISystemUserService { }

    public interface IRoleService { }
    public class RoleService : IRoleService { }

    public interface IJalneLixPersistedGrantService { }
    public class JalneLixPersistedGrantService : IJalneLixPersistedGrantService { }

    public interface IIdentityRefreshTokenService { }
    public class IdentityRefreshTokenService : IIdentityRefreshTokenService { }

    public interface IDrataLorUserAccountService { }
    public class DrataLorUserAccountService : IDrataLorUserAccountService { }

    public interface IJalneLixUserAccountService { }
    public class JalneLixUserAccountService : IJalneLixUserAccountService { }

    public class JalneLixProfileService : IProfileService { }
    public class JalneLixPersistedGrantStore : IPersistedGrantStore { }
    public class JalneLixResourceStore : IResourceStore { }
    public class JalneLixClientStore : IClientStore { }
    public class JalneLixResourceOwnerPasswordValidator : IResourceOwnerPasswordValidator { }
}
