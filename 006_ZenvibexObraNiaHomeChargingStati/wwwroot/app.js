// Local web app of the charging station: calls the station's <action>.parseme requests as JSONP
// (GET, query string, callback=<name>, sessionId=<id> after login) and shows what comes back.
var sessionId = '';
var callNumber = 0;
var settingsLoaded = false;

function $(id) { return document.getElementById(id); }
function val(id) { return $(id).value; }

// The station finds the end of the request path at the first "HTTP" in the request line, so an
// 'H' starting "HTTP" in a value is sent escaped.
function enc(v) {
  return encodeURIComponent(String(v)).replace(/H(?=TTP)/g, '%48');
}

function url(action, params) {
  var q = [];
  for (var k in params) q.push(k + '=' + enc(params[k]));
  if (sessionId) q.push('sessionId=' + enc(sessionId));
  return action + '.parseme?' + q.join('&');
}

// JSONP: the answer is "<callback>(<json>)"; an empty answer (not logged in where a login is
// needed, or an error on the station) never calls back, an HTTP error fires onerror.
function call(action, params, done) {
  var name = 'answer' + (++callNumber);
  var script = document.createElement('script');
  var answered = false;
  params.callback = name;
  params._ = new Date().getTime();
  script.src = url(action, params);
  window[name] = function (data) { answered = true; done(data, null); };
  function finish(error) {
    if (!answered) done(null, error);
    delete window[name];
    script.parentNode.removeChild(script);
  }
  script.onload = function () { finish('Empty answer (log in first, or the station could not answer).'); };
  script.onerror = function () { finish('Request failed (HTTP error or no connection).'); };
  document.body.appendChild(script);
}

function output(outId, data, error) {
  var text = error || JSON.stringify(data, null, 2);
  if (data && data.ErrorCode === 100) text += '\nErrorCode 100: log in first.';
  $(outId).textContent = text;
}

function show(action, params, outId, then) {
  $(outId).textContent = action + '...';
  call(action, params, function (data, error) {
    output(outId, data, error);
    if (data && then) then(data);
  });
}

function login() {
  show('dologin', {pwd: val('pwd')}, 'outLogin', function (data) {
    if (data.ErrorCode !== 0 || !data.SessionId) return;
    sessionId = data.SessionId;
    $('who').textContent = 'logged in';
    $('pwd').value = '';
    loadSettings();
    loadPlan();
  });
}

function logout() {
  sessionId = '';
  $('who').textContent = 'not logged in';
}

function setPassword() {
  if (val('newPwd') !== val('newPwd2')) { $('outLogin').textContent = 'The passwords differ.'; return; }
  show('dosetadminpassword', {pwd: val('newPwd')}, 'outLogin');
}

// Settings: fields carry the savesettings name; data-src is the path in the settingsdata answer.
function pick(data, path) {
  var parts = path.split('.');
  for (var i = 0; i < parts.length && data != null; i++) data = data[parts[i]];
  return data;
}

function loadSettings() {
  show('settingsdata', {}, 'outSettings', function (data) {
    if (!data || data.ErrorCode === 100) return;
    var fields = $('settings').elements;
    for (var i = 0; i < fields.length; i++) {
      var f = fields[i], src = f.getAttribute('data-src');
      if (!src) continue;
      var v = pick(data, src);
      if (f.type === 'checkbox') f.checked = (v === true || v === 1 || v === '1');
      else f.value = (v == null) ? '' : String(v);
    }
    if (data.General) {
      $('stationDate').value = data.General.StationDate || '';
      $('stationTime').value = data.General.StationTime || '';
    }
    settingsLoaded = true;
    $('saveSettingsBtn').disabled = false;
  });
}

// Check boxes are always sent as 1/0 (the station reads a missing one as 0); empty fields are
// left out so that they do not overwrite a setting.
function saveSettings() {
  if (!settingsLoaded) return;
  var params = {}, fields = $('settings').elements;
  for (var i = 0; i < fields.length; i++) {
    var f = fields[i];
    if (!f.name) continue;
    if (f.type === 'checkbox') params[f.name] = f.checked ? '1' : '0';
    else if (f.value !== '') params[f.name] = f.value;
  }
  show('savesettings', params, 'outSettings');
}

// Charging plan: 24 hourly currents, saved as planningType=2 (manual plan), scheduleDiagram=a;b;...
function buildPlan() {
  var html = '';
  for (var h = 0; h < 24; h++)
    html += '<label>' + h + ':00 <input id="hour' + h + '" type="number" min="0" value="0"></label> ';
  $('plan').innerHTML = html;
}

function loadPlan() {
  show('planningdata', {}, 'outPlan', function (data) {
    var schedule = data.ManualPlan && data.ManualPlan.Schedule;
    if (!schedule) return;
    for (var h = 0; h < 24 && h < schedule.length; h++) $('hour' + h).value = schedule[h];
  });
}

function savePlan() {
  var amps = [];
  for (var h = 0; h < 24; h++) amps.push(parseInt(val('hour' + h), 10) || 0);
  show('saveplanningsettings', {planningType: 2, scheduleDiagram: amps.join(';')}, 'outPlan');
}

// Reports
function reportParams() {
  return {reportType: val('reportType'), reportFilterYear: val('reportFilterYear'), reportFilterMonth: val('reportFilterMonth')};
}

function table(divId, head, rows, extra) {
  var t = document.createElement('table'), tr = t.insertRow();
  head.forEach(function (h) { tr.appendChild(document.createElement('th')).textContent = h; });
  (rows || []).forEach(function (row) {
    var r = t.insertRow();
    row.forEach(function (cell) { r.insertCell().textContent = cell == null ? '' : cell; });
    if (extra) extra(r.insertCell(), row);
  });
  $(divId).innerHTML = '';
  $(divId).appendChild(t);
}

function button(cell, text, onclick) {
  var b = cell.appendChild(document.createElement('button'));
  b.textContent = text;
  b.onclick = onclick;
}

function chargingList() {
  show('chargingslistdata', reportParams(), 'outReports', function (data) {
    table('tableReports', ['Start', 'End', 'User', 'Energy kWh', 'Costs', 'Low tariff %'], data.aaData);
  });
}

// Identifications: rows are [id, owner, type, code, status (1 = active), created, uses in 30 days, '', '']
function listIds() {
  show('identificationslistdata', {}, 'outIds', function (data) {
    table('tableIds', ['Id', 'Owner', 'Type', 'Code', 'Status', 'Created', 'Uses (30 days)'],
      (data.aaData || []).map(function (row) { return row.slice(0, 7); }),
      function (cell, row) {
        button(cell, 'Edit', function () { editId(row); });
        button(cell, 'Delete', function () {
          if (confirm('Delete identification ' + row[0] + '?'))
            show('deleteidentification', {identificationId: row[0]}, 'outIds', listIds);
        });
      });
  });
}

function editId(row) {
  $('idId').value = row[0];
  $('idOwner').value = row[1];
  $('idType').value = (row[2] === 'NFC' || row[2] === 'VEHICLE') ? row[2] : 'RFID';
  $('idCode').value = row[3];
  $('idEnabled').checked = (row[4] === 1 || row[4] === 'Active');
}

function saveId() {
  show('saveidentification', {type: val('idType'), owner: val('idOwner'), code: val('idCode'),
    enabled: $('idEnabled').checked ? 'true' : 'false', identificationId: val('idId')}, 'outIds', function (data) {
    if (data.ErrorCode === 0) { $('idId').value = ''; listIds(); }
  });
}

function lastId() {
  show('lastidentificationdata', {}, 'outIds', function (data) {
    var last = data.LastIdentification;
    if (last && last.Code) editId(['', '', last.Type, last.Code, 1]);
  });
}

// Station time
function nowToTime() {
  var d = new Date();
  function two(n) { return (n < 10 ? '0' : '') + n; }
  $('stationDate').value = two(d.getDate()) + '.' + two(d.getMonth() + 1) + '.' + d.getFullYear();
  $('stationTime').value = two(d.getHours()) + ':' + two(d.getMinutes()) + ':' + two(d.getSeconds());
}

// Wi-Fi
function scanWifi() {
  show('getnearbyaccesspoints', {}, 'outWifi', function (data) {
    table('tableWifi', ['SSID', 'Preferred', 'Connected', 'Signal'],
      (data.AccessPoints || []).map(function (ap) { return [ap.SSID, ap.IsPreferred, ap.IsConnected, ap.SignalStrength]; }),
      function (cell, row) { button(cell, 'Use', function () { $('ssid').value = row[0]; }); });
  });
}

var connectErrors = {1: 'unknown SSID', 2: 'WEP key must be 10 or 26 characters', 3: 'connection failed',
  4: 'other error', 5: 'only Open or WPA2-PSK authentication', 6: 'only WEP or AES encryption', 7: 'Wi-Fi not initialized'};

function connectWifi() {
  show('connecttoaccesspoint', {ssid: val('ssid'), networkKey: val('networkKey'), isAdHoc: $('isAdHoc').checked ? 'true' : 'false',
    authMode: val('authMode'), encryption: val('encryption')}, 'outWifi', function (data) {
    if (connectErrors[data.ErrorCode]) $('outWifi').textContent += '\n' + connectErrors[data.ErrorCode];
  });
}

buildPlan();
$('reportFilterYear').value = new Date().getFullYear();
$('reportFilterMonth').value = new Date().getMonth() + 1;
