/*
 * Wraps Azure management calls for a tenant-based service: it finds a tenant's Front Door by tags,
 * adds custom hostnames, WAF links, routing and managed HTTPS, and writes CNAME records into DNS
 * zones. It also reads storage account keys, a snapshot-size metric and Key Vault secrets. Older
 * management clients (Front Door, DNS, fluent storage and monitor) share the service principal
 * credentials built once in the constructor. The newer ArmClient and SecretClient take a fresh
 * TokenCredential made from the same options. Resources are found by listing and filtering on tags
 * such as Tenant, Environment, Region and StorageType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.KeyVault;
using Azure.Security.KeyVault.Secrets;
using SOLVOTOR.CalvaVex.Environment.Management.Azure.Exceptions;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Microsoft.Azure.Management.Dns;
using Microsoft.Azure.Management.Dns.Models;
using Microsoft.Azure.Management.Fluent;
using static Microsoft.Azure.Management.Fluent.Azure;
using Microsoft.Azure.Management.FrontDoor;
using Microsoft.Azure.Management.FrontDoor.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using static Microsoft.Azure.Management.ResourceManager.Fluent.Core.HttpLoggingDelegatingHandler;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Monitor.Fluent;
using Dasync.Collections;

namespace SOLVOTOR.CalvaVex.Environment.Management.Azure
{
    using Environment = SOLVOTOR.CalvaVex.Environment.Management.Environment;
    using Region = SOLVOTOR.CalvaVex.Environment.Management.Region;

    public sealed class AzureClient : IAzureClient
    {
        private readonly AzureCredentials credentials;
        private readonly AzureOptions options;

        /// <summary>
        /// Builds the service principal credentials once, at construction, even when ClientId or
        /// ClientSecret are blank, so callers check HasCredentials before making calls.
        /// </summary>
        public AzureClient(AzureOptions options)
        {
            this.options = options;

            credentials = SdkContext.AzureCredentialsFactory.FromServicePrincipal(
                clientId: this.options.ClientId,
                clientSecret: this.options.ClientSecret,
                tenantId: this.options.TenantId.ToString(),
                environment: AzureEnvironment.AzureGlobalCloud
            );
        }

        public bool HasCredentials()
        {
            // Only ClientId and ClientSecret are checked; TenantId is not.
            return !string.IsNullOrWhiteSpace(options.ClientId) &&
                   !string.IsNullOrWhiteSpace(options.ClientSecret);
        }

        /// <summary>
        /// Each read creates a new ClientSecretCredential from the same options as the fluent
        /// credentials, for the newer ArmClient and SecretClient APIs.
        /// </summary>
        private TokenCredential TokenCredential => new ClientSecretCredential(options.TenantId.ToString(), options.ClientId, options.ClientSecret);

        public async Task<FrontDoorModel> GetFrontDoorAsync(Tenant tenant)
        {
            ArgumentValidation.ThrowIfNull(nameof(tenant), tenant);

            // The Tenant tag is matched case-insensitively through HasTag, like the other tags, so a
            // Front Door without tags or without that tag is passed over. SingleOrDefault throws if
            // two Front Doors match the tenant, and none found becomes an AzureApiException.
            return (await GetFrontDoorsAsync(tenant.Region, tenant.Environment)).SingleOrDefault(fd => HasTag(fd.Tags, "Tenant", tenant.Name)) ??
                   throw new AzureApiException($"Could not find Front Door for tenant '{tenant.Name}'!");
        }

        public async Task<List<FrontDoorModel>> GetFrontDoorsAsync(Region region, Environment environment)
        {
            string subscriptionId = options.GetSubscriptionId(environment).ToString();

            // Resource groups in the environment's subscription whose Region tag equals the
            // region's long name bound the search; Front Doors outside them are dropped below.
            var resourceGroups = await CreateClient(subscriptionId).ResourceGroups.ListByTagAsync("Region", region.LongName);

            using var fdClient = new FrontDoorManagementClient(credentials) { SubscriptionId = subscriptionId };
            var frontDoors = await fdClient.FrontDoors.ListWithHttpMessagesAsync().OrThrow($"Could not enumerate Front Door instances in subscription '{subscriptionId}'");

            var environmentTagValue = environment.ShortName;
            // The Environment tag is matched case-insensitively through HasTag, but resource group
            // names are compared with ==. Example: a Front Door with Id
            // ".../resourceGroups/rg-a/..." is kept only if a region-tagged group named exactly
            // "rg-a" was listed.
            var filteredFrontDoors = frontDoors
                .Where(fd => HasTag(fd.Tags, "Environment", environmentTagValue))             // filter with front door environment tag
                .Where(fd => resourceGroups.Any(rg => rg.Name == ResourceId.FromString(fd.Id)?.ResourceGroupName)); // filter if part of the resource group set

            return filteredFrontDoors.ToList();
        }

        public async Task<ValidationResult> ValidateHostnameForFrontDoorAsync(string hostname, Tenant tenant)
        {
            ArgumentValidation.ThrowIfNullOrEmpty(nameof(hostname), hostname);
            ArgumentValidation.ThrowIfNull(nameof(tenant), tenant);

            string subscriptionId = options.GetSubscriptionId(tenant.Environment).ToString();
            var frontDoor = await GetFrontDoorAsync(tenant);
            var frontDoorInfo = ResourceId.FromString(frontDoor.Id);

            using var fdClient = new FrontDoorManagementClient(credentials) { SubscriptionId = subscriptionId };
            // Asks Front Door whether the hostname can be attached as a custom domain, using the
            // resource group and name parsed from the tenant's Front Door Id.
            var result = await fdClient.FrontDoors
                 .ValidateCustomDomainWithHttpMessagesAsync(frontDoorInfo.ResourceGroupName, frontDoorInfo.Name, new ValidateCustomDomainInput(hostname))
                 .OrThrow($"Could not create frontend endpoints for Front Door '{frontDoor.Name}'!");

            // CustomDomainValidated is a nullable bool; a missing answer is treated as an error
            // rather than as false.
            if (result.CustomDomainValidated == null)
            {
                throw new AzureApiException($"Front Door hostname validation failed to produce an answer. Message: {result.Message}");
            }

            return new ValidationResult(result.CustomDomainValidated.Value, result.Message);
        }

        /// <summary>
        /// Runs three phases in order: add missing frontend endpoints, link them to every routing
        /// rule, then enable managed HTTPS. Each phase looks endpoints up in the Front Door model
        /// left by the phase before. With dryRun the model is changed locally but never saved, and
        /// only log messages report what was skipped.
        /// </summary>
        public async Task CreateFrontDoorEndPointsAsync(Tenant tenant, ICollection<string> hostnames, Action<string> log, bool dryRun = false)
        {
            string subscriptionId = options.GetSubscriptionId(tenant.Environment).ToString();
            var frontDoor = await GetFrontDoorAsync(tenant);

            using var fdClient = new FrontDoorManagementClient(credentials) { SubscriptionId = subscriptionId };

            var frontDoorInfo = ResourceId.FromString(frontDoor.Id);
            log($"Adding endpoints to Front Door '{frontDoor.Name}'...");

            // The first WAF policy in the Front Door's resource group is attached to each new
            // endpoint; an empty group throws before anything is changed.
            var wafPolicy = await GetFrontDoorWafPolicyAsync(frontDoor);

            var endpointChanged = false;
            foreach (var hostname in hostnames)
            {
                // check if front end point already exists
                if (frontDoor.FrontendEndpoints.FirstOrDefault(e => e.HostName == hostname) is null)
                {
                    // Hostnames already present are skipped, so repeated runs are idempotent. The
                    // endpoint name swaps dots for dashes, e.g. "shop.example.com" becomes
                    // "shop-example-com".
                    frontDoor.FrontendEndpoints.Add(
                        new FrontendEndpoint(
                            hostName: hostname,
                            webApplicationFirewallPolicyLink: new FrontendEndpointUpdateParametersWebApplicationFirewallPolicyLink() { Id = wafPolicy.Id },
                            customHttpsConfiguration: null,
                            name: hostname.Replace(".", "-")));
                    endpointChanged = true;
                }
            }

            if (endpointChanged)
            {
                if (!dryRun)
                {
                    // The saved Front Door replaces the local model so that new endpoints carry
                    // the resource Ids that the routing rule step matches on.
                    frontDoor = await fdClient.FrontDoors.CreateOrUpdateWithHttpMessagesAsync(frontDoorInfo.ResourceGroupName, frontDoor.Name, frontDoor).OrThrow($"Could not create frontend endpoints for Front Door '{frontDoor.Name}'!");
                }
                else
                {
                    log("Skipping frontend endpoint creation (dry run).");
                }
            }
            else
            {
                log("All frontend endpoints already exist.");
            }

            var routingRulesChanged = false;
            foreach (var hostname in hostnames)
            {
                // After a real save every hostname should now exist; in a dry run the unsaved
                // local additions satisfy this lookup.
                var endpoint = frontDoor.FrontendEndpoints.FirstOrDefault(fep => fep.HostName == hostname) ?? throw new AzureApiException($"Could not find frontend endpoint '{hostname}' while configuring routing rules!");
                if (!dryRun)
                {
                    // Every routing rule gets every hostname's endpoint, matched by Id
                    // case-insensitively, so a rule that already references it is left alone. The
                    // whole step is skipped in a dry run, where new endpoints have no Ids yet.
                    foreach (var rule in frontDoor.RoutingRules.ToList())
                    {
                        var alreadyContains = rule.FrontendEndpoints.Any(r => r.Id.Equals(endpoint.Id, StringComparison.InvariantCultureIgnoreCase));
                        if (alreadyContains)
                        {
                            log($"Frontend Endpoint is already added to routing rule '{rule.Name}'");
                            continue;
                        }

                        log($"Adding Frontend endpoint '{endpoint.HostName}' to routing rule '{rule.Name}'...");
                        rule.FrontendEndpoints.Add(new Microsoft.Azure.Management.FrontDoor.Models.SubResource(endpoint.Id));
                        routingRulesChanged = true;
                    }
                }
            }

            if (routingRulesChanged)
            {
                if (!dryRun)
                {
                    // Saving again replaces the model so the HTTPS step sees the endpoints as they
                    // now exist.
                    frontDoor = await fdClient.FrontDoors.CreateOrUpdateWithHttpMessagesAsync(frontDoorInfo.ResourceGroupName, frontDoor.Name, frontDoor).OrThrow($"Error while updating the routing rules for Front Door '{frontDoor.Name}'!");
                }
                else
                {
                    log("Skipping routing rule update (dry run).");
                }
            }
            else
            {
                log("All routing rules are already up to date.");
            }

            // Enable HTTPS using Free managemed certificate

            var tasks = new List<Task>();
            log("Enabling HTTPS...");
            foreach (var hostname in hostnames)
            {
                var endpoint = frontDoor.FrontendEndpoints.FirstOrDefault(e => e.HostName == hostname);
                if (endpoint is null)
                {
                    throw new AzureApiException($"Could not find frontend endpoint '{hostname}' while enabling SSL!");
                }

                // Endpoints already using the "FrontDoor" certificate source are skipped, so
                // reruns don't re-enable HTTPS. All other endpoints get the Front Door managed
                // certificate with minimum TLS "1.2".
                if (endpoint.CustomHttpsConfiguration?.CertificateSource != "FrontDoor" && !dryRun)
                {
                    // The enable calls are started without awaiting, so they run concurrently and
                    // are collected in tasks to await together.
                    var task = fdClient.FrontendEndpoints
                        .EnableHttpsWithHttpMessagesAsync(
                            frontDoorInfo.ResourceGroupName, frontDoor.Name, endpoint.Name,
                            new CustomHttpsConfiguration("FrontDoor", "1.2", null, null, null, "Dedicated"))
                        .OrThrow($"Error while enabling HTTPS for frontDoor endpoint {hostname}!");
                    tasks.Add(task);
                }
            }

            if (tasks.Any())
            {
                log("Waiting for all HTTPS enabling tasks to complete...");
                // The callback reports progress with the one-minute interval passed here; e.g.
                // with three tasks and one done it logs "(1/3 completed)". The lambda parameter
                // shadows the outer tasks list.
                await tasks.WhenAllWithProgress((tasks) => log($"Still enabling HTTPS... ({tasks.Count(task => task.IsCompleted)}/{tasks.Count} completed)"), TimeSpan.FromMinutes(1));
                log("Finished enabling HTTPS");
            }
        }

        public async Task<IReadOnlyCollection<string>> GetDnsHostnamesAsync(Environment environment)
        {
            ArgumentValidation.ThrowIfNull(nameof(environment), environment);

            string subscriptionId = options.GetSubscriptionId(environment).ToString();
            using var dnsClient = new DnsManagementClient(credentials) { SubscriptionId = subscriptionId };

            // The zone name comes from the environment; a missing zone throws from
            // GetDnsZoneAsync.
            var dnsZone = await GetDnsZoneAsync(dnsClient, Globals.GetDnsZoneName(environment));
            var dnsZoneInfo = ResourceId.FromString(dnsZone.Id);
            var recordSets = await dnsClient.RecordSets.ListByDnsZoneWithHttpMessagesAsync(dnsZoneInfo.ResourceGroupName, dnsZone.Name)
                .OrThrow($"Could not enumerate DNS record sets for zone '{dnsZone.Name}'");

            // Returns record set names as Azure DNS gives them, which are relative to the zone
            // rather than fully qualified.
            return recordSets.Select(rs => rs.Name).ToList();
        }

        /// <summary>
        /// Searches a Azure DNS zone using its zone name an then creates or replaces a CNAME record entry.
        /// </summary>
        public async Task CreateCNameAsync(Environment environment, string zoneName, string hostname, string cname, IDictionary<string, string> metadata, bool dryRun = false)
        {
            // hostname is the record name inside the zone, and cname is the target the alias
            // points to.
            if (string.IsNullOrEmpty(hostname))
                throw new ArgumentNullException(nameof(hostname));

            if (string.IsNullOrWhiteSpace(cname))
                throw new ArgumentNullException(nameof(cname));

            string subscriptionId = options.GetSubscriptionId(environment).ToString();
            using var dnsClient = new DnsManagementClient(credentials) { SubscriptionId = subscriptionId };

            // first, search for the zone on the Azure environment
            var zone = (await dnsClient.Zones.ListWithHttpMessagesAsync().OrThrow($"Could not enumerate DNS Zones in subscription '{subscriptionId}'"))
                .FirstOrDefault(z => z.Name == zoneName);
            if (zone is null)
            {
                throw new AzureApiException($"Could not find DNS Zone '{zoneName}' in subscription '{subscriptionId}'");
            }

            // DNS Zones have resource groups, so we need to extract the resource group name from the Id
            var zoneInfo = ResourceId.FromString(zone.Id);

            if (!dryRun)
            {
                // CreateOrUpdate overwrites an existing CNAME set with the same name, along with
                // its metadata, and sets a TTL of 300 seconds.
                await dnsClient.RecordSets.CreateOrUpdateWithHttpMessagesAsync(
                        zoneInfo.ResourceGroupName, zone.Name, hostname, RecordType.CNAME,
                        new RecordSet(metadata: metadata, tTL: 300, cnameRecord: new CnameRecord(cname)))
                        .OrThrow($"Could not create DNS Zone ({zone.Id}) Record Set {cname}");
            }
        }

        public async Task<StorageAccountKey> GetMigrationStorageAccountKeyAsync(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentOutOfRangeException(nameof(name));
            }

            // Exact, case-sensitive name match among the accounts tagged as migration storage.
            var storageAccount = (await GetMigrationStorageAccountsAsync()).FirstOrDefault(st => st.Name == name);

            if (storageAccount is null)
                throw new AzureApiException($"Could not find migration storage account '{name}'!");

            return await MapToDtoAsync(storageAccount);
        }

        public async Task<StorageAccountKey> GetMigrationStorageAccountKeyAsync(Region region)
        {
            ArgumentValidation.ThrowIfNull(nameof(region), region);

            // SingleOrDefault throws if two migration accounts share the region tag, whose value
            // is compared case-insensitively.
            var storageAccount = (await GetMigrationStorageAccountsAsync()).SingleOrDefault(st => HasTag(st.Tags, "Region", region.LongName));
            if (storageAccount == null)
            {
                throw new AzureApiException($"Could not find migration storage account for region '{region}'!");
            }

            return await MapToDtoAsync(storageAccount);
        }

        private async Task<IEnumerable<IStorageAccount>> GetMigrationStorageAccountsAsync()
        {
            // Migration accounts always live in the subscription keyed "SAAS-Operations"; the
            // indexer throws if that key is absent from the options.
            string subscriptionId = options.SubscriptionIds[Constants.SubscriptionNames.Operations].ToString();
            var storageAccounts = await CreateClient(subscriptionId).StorageAccounts.ListAsync();
            return storageAccounts.Where(st => HasTag(st.Tags, "StorageType", "Migration"));
        }

        public async Task<StorageAccountKey> GetDataStorageAccountKeyAsync(Tenant tenant)
        {
            var storageAccount = await GetDataStorageAccountKeyInternalAsync(tenant);

            // A missing account becomes an AzureApiException; two accounts tagged for the same
            // tenant throw from SingleOrDefault inside the lookup.
            return storageAccount != null ?
                await MapToDtoAsync(storageAccount) :
                throw new AzureApiException($"Could not find data storage account for tenant '{tenant.Name}'!");
        }

        public async Task<double?> GetSnapshotSizeAsync(Tenant tenant)
        {
            ArgumentValidation.ThrowIfNull(nameof(tenant), tenant);

            var storageAccount = await GetDataStorageAccountKeyInternalAsync(tenant);
            if (storageAccount is null)
                throw new AzureApiException($"Could not find storage account for tenant '{tenant.Name}''");

            var subscriptionId = options.GetSubscriptionId(tenant.Environment).ToString();

            // The listed account is fetched again by Id in the tenant's subscription, and the
            // result's Id builds the metric resource path.
            var storageAccountInfo = await CreateClient(subscriptionId).StorageAccounts.GetByIdAsync(storageAccount.Id);

            var client = new MonitorManagementClient(
                RestClient.Configure()
                .WithEnvironment(AzureEnvironment.AzureGlobalCloud)
                .WithCredentials(credentials)
                .Build())
                .Metrics;

            // The metric is read from the account's default file service sub-resource, e.g.
            // "<account id>/fileServices/default".
            var metrics = await client.ListAsync(storageAccountInfo.Id + "/fileServices/default", metricnames: "FileShareSnapshotSize");
            // Takes the Average of the first data point of the first time series of the first
            // metric. A gap at any level returns null instead of throwing.
            var result = metrics?.Value?.FirstOrDefault()?.Timeseries?.FirstOrDefault()?.Data?.FirstOrDefault()?.Average;
            return result;
        }

        private async Task<KeyVaultResource> GetKeyVaultAsync(Tenant tenant)
        {
            ArgumentValidation.ThrowIfNull(nameof(tenant), tenant);

            var subscriptionId = options.GetSubscriptionId(tenant.Environment).ToString();
            var armClient = new ArmClient(TokenCredential, subscriptionId);
            var defaultSubscription = await armClient.GetDefaultSubscriptionAsync();
            // The tenant's resource group is found by convention, e.g. tenant "alpha" gives
            // "saas-tenant-alpha", inside the subscription the ArmClient was created with.
            var resourceGroup = await defaultSubscription.GetResourceGroupAsync($"saas-tenant-{tenant.Name}");

            // The group must hold exactly one Key Vault; SingleAsync throws on none or several.
            var result = await resourceGroup.Value.GetKeyVaults().SingleAsync();

            return result;
        }

        public async Task<string?> GetKeyVaultSecret(Tenant tenant, string secretName)
        {
            var result = await GetKeyVaultAsync(tenant);
            var client = new SecretClient(result.Data.Properties.VaultUri, TokenCredential);

            // Reads the latest version of the named secret from the tenant's vault URI.
            KeyVaultSecret secret = await client.GetSecretAsync(secretName);

            return secret.Value;
        }

        private async Task<WebApplicationFirewallPolicy> GetFrontDoorWafPolicyAsync(FrontDoorModel frontDoor)
        {
            var frontDoorInfo = ResourceId.FromString(frontDoor.Id);
            var subscriptionId = frontDoorInfo.SubscriptionId;
            string resourceGroupName = frontDoorInfo.ResourceGroupName;

            using var fdClient = new FrontDoorManagementClient(credentials) { SubscriptionId = subscriptionId };
            var wafPolicies = await fdClient.Policies
                .ListWithHttpMessagesAsync(resourceGroupName)
                .OrThrow($"Could not enumerate WAF Policy in subscription '{subscriptionId}', resource group '{resourceGroupName}'");

            // Takes the first policy listed, so a group with several policies gives whichever the
            // service returns first.
            return wafPolicies.FirstOrDefault() ?? throw new AzureApiException($"Could not find WAF Policy in resource group {resourceGroupName}");
        }

        private async Task<IStorageAccount?> GetDataStorageAccountKeyInternalAsync(Tenant tenant)
        {
            ArgumentValidation.ThrowIfNull(nameof(tenant), tenant);

            string subscriptionId = options.GetSubscriptionId(tenant.Environment).ToString();
            var storageAccounts = await CreateClient(subscriptionId).StorageAccounts.ListAsync();

            // Both tag values are compared case-insensitively. SingleOrDefault returns null when
            // no data account is tagged for the tenant and throws when more than one is.
            return storageAccounts
                .Where(st => HasTag(st.Tags, "StorageType", "Data"))
                .SingleOrDefault(st => HasTag(st.Tags, "Tenant", tenant.Name));
        }

        private static async Task<StorageAccountKey> MapToDtoAsync(IStorageAccount storageAccount)
        {
            // Returns the first key in the list the account returns, together with the account's
            // name and Id.
            var key = (await storageAccount.GetKeysAsync())[0].Value;
            return new StorageAccountKey(storageAccount.Name, key, storageAccount.Id);
        }

        private IAuthenticated CreateClient()
        {
            // Every call builds a new authenticated client with basic HTTP logging, using the
            // shared service principal credentials.
            return Microsoft.Azure.Management.Fluent.Azure.Configure()
                .WithLogLevel(Level.Basic)
                .Authenticate(credentials);
        }

        private IAzure CreateClient(string subscriptionId)
        {
            // Scopes a new authenticated client to one subscription; callers pass the subscription
            // chosen for the environment.
            return CreateClient().WithSubscription(subscriptionId);
        }

        /// <summary>
        /// Serves read-only tag maps such as those on fluent storage accounts. Null tags or a
        /// missing key mean no match, and the value is compared case-insensitively.
        /// </summary>
        private static bool HasTag(IReadOnlyDictionary<string, string>? tags, string tag, string val)
        {
            if (tags == null)
                return false;

            return tags.ContainsKey(tag) && tags[tag].Equals(val, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Same rule for mutable tag maps such as the Front Door model's tags.
        /// </summary>
        private static bool HasTag(IDictionary<string, string>? tags, string tag, string val)
        {
            if (tags == null)
                return false;

            return tags.ContainsKey(tag) && tags[tag].Equals(val, StringComparison.InvariantCultureIgnoreCase);
        }

        private static async Task<Zone> GetDnsZoneAsync(DnsManagementClient dnsClient, string zoneName)
        {
            // Lists every zone in the client's subscription and takes the first exact name match,
            // throwing if none matches.
            return (await dnsClient.Zones.ListWithHttpMessagesAsync().OrThrow($"Could not enumerate DNS Zones in subscription '{dnsClient.SubscriptionId}'"))
                .FirstOrDefault(z => z.Name == zoneName) ?? throw new AzureApiException($"Could not find DNS Zone '{zoneName}' in subscription '{dnsClient.SubscriptionId}'");
        }
    }
}
