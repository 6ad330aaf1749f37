namespace Fenrerix.Common.Targets.Intelligence;

/// <summary>
/// Attribute keys that the formatter's type checks compare against. Keys are lowercased before
/// comparison, so these values must stay lowercase to match.
/// </summary>
public static class NetworkAttributeName
{
    /// <summary>
    /// D - Optional attribute
    /// Date driver was installed (UTC)
    /// </summary>
    public static readonly string DriverInstallDate = "driver_install_date";

    /// <summary>
    /// D - Optional attribute
    /// System assigned name of driver
    /// </summary>
    public static readonly string DriverName = "driver_name";

    /// <summary>
    /// D - Optional attribute
    /// Driver is currently using the device
    /// </summary>
    public static readonly string DriverProblem = "driver_problem";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string DriverProblemDescription = "driver_problem_description";

    /// <summary>
    /// D - Optional attribute
    /// Name of driver provider
    /// </summary>
    public static readonly string DriverProvider = "driver_provider";

    /// <summary>
    /// D - Optional attribute
    /// Date driver was published. either here
    /// or "driver_install_date,"
    /// </summary>
    public static readonly string DriverPublishDate = "driver_published_date";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string DriverVersion = "driver_version";

    /// <summary>
    /// D - Mandatory attribute
    /// High-level description of device.
    /// </summary>
    public static readonly string NicDescription = "nic_description";

    /// <summary>
    /// D - Mandatory attribute
    /// Device manufacturer.
    /// </summary>
    public static readonly string NicManufacturer = "nic_manufacturer";
    /// <summary>
    /// D - Mandatory attribute
    /// Device model.
    /// </summary>
    public static readonly string NicModel = "nic_model";

    /// <summary>
    /// D - Mandatory attribute
    /// For cellular, Ethernet, Firewire, USB,
    /// Wi-Fi, or BlueTooth, use network_interface_type value
    ///  ( prefixed by "Win10.nic" ).
    /// </summary>
    public static readonly string NicType = "nic_type";

    /// <summary>
    /// D - Optional attribute
    /// MAC address for this device.
    /// Users may intentionally MAC-spoof for IP changes
    /// Useful query for network telemetry.
    /// </summary>
    public static readonly string PhysicalAddress = "physical_address";

    /// <summary>
    /// D - "dot11_available_modes" - Mandatory attribute
    /// </summary>
    public static readonly string Dot11AvailableModes = "dot11_available_modes";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11AuthType = "dot11_auth_type";

    /// <summary>
    /// D - "dot11_bss_available_modes" - Optional attribute
    /// Subset of the AvailableModes, which
    ///  represents the supported network agents not disabled by the
    ///  user.
    /// </summary>
    public static readonly string Dot11BssAvailableModes = "dot11_bss_available_modes";

    /// <summary>
    /// D - "dot11_bss_wifi_generation" - Mandatory attribute
    /// Type of WiFi, i.e 802.11n, 802.11g, 802.11a
    /// </summary>
    public static readonly string Dot11BssWifiGeneration = "dot11_bss_wifi_generation";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11BssWpsEnabled = "dot11_bss_wps_enabled";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11BssWpsModes = "dot11_bss_wps_modes";

    /// <summary>
    /// D - Optional attribute "dot11_bss_ipv4address"
    /// bssls client IP address
    /// </summary>
    public static readonly string Dot11BssIpv4Address = "dot11_bss_ipv4address";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11Bssid = "dot11_bssid";

    /// <summary>
    /// D - Mandatory attribute
    /// </summary>
    public static readonly string Dot11Channel = "dot11_channel";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11Encryption = "dot11_encryption";

    /// <summary>
    /// D - Mandatory attribute in GHz
    /// </summary>
    public static readonly string Dot11Frequency = "dot11_frequency";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11Mode = "dot11_mode";

    /// <summary>
    /// D - Mandatory attribute
    /// </summary>
    public static readonly string Dot11Rssi = "dot11_rssi";

    /// <summary>
    /// D - "dot11_security_standard" - Optional attribute
    /// </summary>
    public static readonly string Dot11SecurityStandard = "dot11_security_standard";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11SignalNoise = "dot11_signal_noise";

    /// <summary>
    /// D - "dot11_signal_quality" - Optional attribute
    /// </summary>
    public static readonly string Dot11SignalQuality = "dot11_signal_quality";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11Ssid = "dot11_ssid";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Dot11WifiGeneration = "dot11_wifi_generation";

    /// <summary>
    /// D - "ipv4_addresses" - Optional attribute
    /// </summary>
    public static readonly string Ipv4Addresses = "ipv4_addresses";

    /// <summary>
    /// D - "ipv4_dhcp_enabled" - Mandatory attribute
    /// </summary>
    public static readonly string Ipv4DhcpEnabled = "ipv4_dhcp_enabled";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv4DhcpServer = "ipv4_dhcp_server";

    /// <summary>
    /// D - "ipv4_dns_servers" - Optional attribute
    /// </summary>
    public static readonly string Ipv4DnsServers = "ipv4_dns_servers";

    /// <summary>
    /// D - Mandatory attribute
    /// </summary>
    public static readonly string Ipv4Enabled = "ipv4_enabled";

    /// <summary>
    /// D - "ipv4_gateways" - Optional attribute
    /// </summary>
    public static readonly string Ipv4Gateways = "ipv4_gateways";

    /// <summary>
    /// D - "ipv6_addresses" - Optional attribute
    /// </summary>
    public static readonly string Ipv6Addresses = "ipv6_addresses";

    /// <summary>
    /// D - "ipv6_dhcp_enabled" - Mandatory attribute
    /// </summary>
    public static readonly string Ipv6DhcpEnabled = "ipv6_dhcp_enabled";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv6DhcpServer = "ipv6_dhcp_server";

    /// <summary>
    /// D - "ipv6_dns_servers" - Optional attribute
    /// </summary>
    public static readonly string Ipv6DnsServers = "ipv6_dns_servers";

    /// <summary>
    /// D - Mandatory attribute
    /// </summary>
    public static readonly string Ipv6Enabled = "ipv6_enabled";

    /// <summary>
    /// D - "ipv6_gateways" - Optional attribute
    /// </summary>
    public static readonly string Ipv6Gateways = "ipv6_gateways";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string L2ConnectionBreadcrumb = "l2_connection_breadcrumb";
    /// <summary>
    /// D - "l2_rx_avg_bps" - Mandatory attribute
    /// </summary>
    public static readonly string L2RxAvgBps = "l2_rx_avg_bps";
    /// <summary>
    /// D - "l2_rx_link_speed_bits_ps" - Mandatory attribute
    /// </summary>
    public static readonly string L2RxLinkSpeedBitsPs = "l2_rx_link_speed_bits_ps";
    /// <summary>
    /// D - "l2_tx_avg_bps" - Mandatory attribute
    /// </summary>
    public static readonly string L2TxAvgBps = "l2_tx_avg_bps";
    /// <summary>
    /// D - "l2_tx_link_speed_bits_ps" - Mandatory attribute
    /// </summary>
    public static readonly string L2TxLinkSpeedBitsPs = "l2_tx_link_speed_bits_ps";

    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv4GwAddr = "ipv4_gw_addr";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv4GwAvgResp = "ipv4_gw_avg_resp";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv4GwPacketLossRate = "ipv4_gw_packet_loss_rate";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv6GwAddr = "ipv6_gw_addr";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv6GwAvgResp = "ipv6_gw_avg_resp";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv6GwPacketLossRate = "ipv6_gw_packet_loss_rate";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv4WanDnsTargetAddr = "ipv4_wan_dns_target_addr";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv4WanDnsAvgResp = "ipv4_wan_dns_avg_resp";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv4WanDnsPacketLossRate = "ipv4_wan_dns_packet_loss_rate";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv6WanDnsTargetAddr = "ipv6_wan_dns_target_addr";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv6WanDnsAvgResp = "ipv6_wan_dns_avg_resp";
    /// <summary>
    /// D - Optional attribute
    /// </summary>
    public static readonly string Ipv6WanDnsPacketLossRate = "ipv6_wan_dns_packet_loss_rate";
}
