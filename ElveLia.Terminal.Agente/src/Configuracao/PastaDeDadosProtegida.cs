/*
 * Creates or re-secures the agent's data folder so that only SYSTEM and the built-in
 * Administrators have access. It then reads the folder's security back and has
 * ConferenciaDaPastaDeDados verify it. It throws InvalidOperationException listing the problems
 * when the result does not pass, so the caller never continues with a folder whose ACL differs
 * from the intended one.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Agente.Configuracao;

public static class PastaDeDadosProtegida
{
    public static void Garantir(string pasta)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administradores = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        var seguranca = new DirectorySecurity();
        seguranca.SetOwner(administradores);
        // Protecting the rules and not preserving inheritance removes every permission inherited
        // from the parent. Only the two rules added below remain.
        seguranca.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // ContainerInherit and ObjectInherit make both rules apply to files and subfolders created
        // later, such as agente.json and its .tmp.
        foreach (var autorizado in new[] { system, administradores })
            seguranca.AddAccessRule(new FileSystemAccessRule(
                autorizado, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));

        var info = new DirectoryInfo(pasta);
        // The parent is created with default permissions. Only the final folder gets the
        // restricted security, applied to an existing folder or set at creation.
        if (info.Parent is not null) Directory.CreateDirectory(info.Parent.FullName);
        if (info.Exists) info.SetAccessControl(seguranca); else info.Create(seguranca);

        // Reading the security back, with inherited rules included, lets the check see what
        // Windows actually stored rather than what was requested.
        var gravado = new DirectoryInfo(pasta).GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner);
        var regras = gravado.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Select(r => new RegraDaPasta(r.IdentityReference.Value,
                r.AccessControlType == AccessControlType.Allow));
        var problemas = ConferenciaDaPastaDeDados.Problemas(
            gravado.GetOwner(typeof(SecurityIdentifier))?.Value,
            gravado.AreAccessRulesProtected,
            regras);
        if (problemas.Count > 0)
            throw new InvalidOperationException(
                $"A pasta {pasta} não ficou protegida: {string.Join("; ", problemas)}.");
    }
}
