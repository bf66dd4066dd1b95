/*
 * Checks that an update package named by the page carries a mac made with the service's secret and
 * opens as a zip, and later unpacks it over the program folder and deletes it. Verify runs every
 * check and is the only way to get an instance; Main calls Apply only after Application.Run
 * returns.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

internal sealed class PreparedUpdate {
    private readonly string root;
    private readonly string package;

    private PreparedUpdate(string root, string package) {
        this.root = root;
        this.package = package;
    }

    // Only the local service knows the secret, so a valid mac shows the package is the one its page
    // offered.
    internal static PreparedUpdate Verify(string root, string data, string request, string secret) {
        // The request is name:mac; an empty name, a name with a folder part such as ../a.zip, or
        // any extra colon is refused, so the package can only come from the actualizaciones
        // folder.
        string[] parts = request.Split(':');
        if (parts.Length != 2 || parts[0] == "" || Path.GetFileName(parts[0]) != parts[0]) throw new InvalidOperationException("La solicitud de actualización no es válida.");
        string package = Path.Combine(data, "actualizaciones", parts[0]);
        if (!File.Exists(package)) throw new InvalidOperationException("No se encontró el paquete de actualización.");
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
        using (var stream = File.OpenRead(package)) {
            // Lowercase hex of HMAC-SHA256 over the file, keyed with the secret's UTF-8 bytes; the
            // match is exact, so an uppercase mac fails.
            string mac = BitConverter.ToString(hmac.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (mac != parts[1]) throw new InvalidOperationException("El paquete de actualización no es auténtico.");
        }
        try {
            // Opening and disposing the archive checks only that it reads as a zip, so a corrupt
            // package fails here rather than inside Apply.
            ZipFile.OpenRead(package).Dispose();
        } catch (InvalidDataException) {
            throw new InvalidOperationException("El paquete de actualización está dañado.");
        }
        return new PreparedUpdate(root, package);
    }

    internal void Apply() {
        using (var zip = ZipFile.OpenRead(package)) {
            foreach (var entry in zip.Entries) {
                string target = Path.Combine(root, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Entries with an empty Name are folders and only get their directory; files
                // overwrite what is already there.
                if (entry.Name != "") entry.ExtractToFile(target, true);
            }
        }
        // Deletion comes only after every entry is written, so a failed extraction leaves the
        // package in place.
        File.Delete(package);
    }
}
