// Stand-in for the desktop bridge injected into the online site: it tells the page which host
// the shell serves natively and what the native core reports about itself.
window.__DT_BRIDGE = { host: "__DT_HOST__", info: __DT_INFO__ };
