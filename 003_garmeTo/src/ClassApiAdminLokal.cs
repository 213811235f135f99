/*
 * Variant of the admin API that checks the caller's Windows identity instead of a password. login
 * and getSitzungen first require membership in the local Administrators role, then reuse the base
 * logic with an idle timeout of 60 and the session list serialized to JSON. The other admin
 * methods still need a session ID.
 */
using System;
using System.Security.Principal;
using System.ServiceModel;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace garmeTo
{
  public class ClassApiAdminLokal : ClassApiAdmin
  {
    public override string login(string password)
    {
      try
      {
        checkAdministrator();

        return doLogin(60);
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public override object getSitzungen(string IDSitzung)
    {
      try
      {
        checkAdministrator();
        return JsonConvert.SerializeObject(doGetSitzungen());
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    private static void checkAdministrator()
    {
      if (!new WindowsPrincipal(OperationContext.Current.ServiceSecurityContext.WindowsIdentity).IsInRole(WindowsBuiltInRole.Administrator))
      {
        throw new UnauthorizedAccessException(
         "Diese Funktion darf nur von einem Windows-Benutzer mit Administratorrechten ausgeführt werden.");
      }
    }
  }
}
