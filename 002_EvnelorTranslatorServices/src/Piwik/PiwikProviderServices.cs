using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace Evnelor.Translator.Services.Piwik
{
    /// <summary>
    /// EF6 provider for PiwikContext: hands every call on to System.Data.SQLite.EF6's provider, but builds its
    /// manifest without the manifest constructor, which calls a SQLiteConnection.ParseConnectionString
    /// overload that System.Data.SQLite 2.x no longer has (MissingMethodException).
    /// </summary>
    public sealed class PiwikProviderServices : DbProviderServices
    {
        public static readonly PiwikProviderServices Instance = new PiwikProviderServices();

        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static readonly Type ManifestType = Type.GetType("System.Data.SQLite.EF6.SQLiteProviderManifest, System.Data.SQLite.EF6", true);
        private static readonly DbProviderServices Inner = (DbProviderServices)ManifestType.Assembly
            .GetType("System.Data.SQLite.EF6.SQLiteProviderServices", true).GetField("Instance", Any).GetValue(null);

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree tree)
            => Inner.CreateCommandDefinition(manifest, tree);

        protected override string GetDbProviderManifestToken(DbConnection connection)
            => Inner.GetProviderManifestToken(connection);

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            // What the manifest constructor does, less the token parsing: SetFromOptions(null) keeps the defaults.
            var manifest = FormatterServices.GetUninitializedObject(ManifestType);
            typeof(DbXmlEnabledProviderManifest).GetConstructor(Any, null, new[] { typeof(XmlReader) }, null)
                .Invoke(manifest, new[] { ManifestType.GetMethod("GetProviderManifest", Any).Invoke(null, null) });
            ManifestType.GetMethod("SetFromOptions", Any).Invoke(manifest, new object[] { null });
            return (DbProviderManifest)manifest;
        }
    }
}
