-- Sample data for the local profile database. It stands in for the Windows input capture
-- (keyboard, mouse, focused apps, window titles) that fills profile.db on a real machine; it is
-- not part of the program. Run the program once so it creates the database and its tables, then:
--
--   sqlite3 "$XDG_DATA_HOME/Cafeina/profile.db" < stubs/seed-profile.sql
--
-- (under Mono, LocalApplicationData is $XDG_DATA_HOME, by default ~/.local/share). Load it once
-- into a fresh database: the ids are fixed. Times are relative to now, so "Today" and
-- "Last 7 days" have data. Sessions 1-6 are a stable baseline; session 7 (today) is much faster
-- in `speed`, so it shows as drift. Histograms: speed 40 bins of 0.25 diag/s from 0, accel
-- 40 bins of 25 from 0; the last bin collects everything above.
.bail on
BEGIN;

INSERT INTO devices(device_id, name, kind) VALUES
    ('kbd-7f3a', 'USB Keyboard (HID)', 'keyboard'),
    ('mouse-2c91', 'Wireless Mouse', 'mouse'),
    ('pad-0b44', 'Precision Touchpad', 'touchpad');

INSERT INTO monitors(monitor_id, device_name, width, height, dpi) VALUES
    ('DISPLAY1', '\\.\DISPLAY1', 1920, 1080, 96),
    ('DISPLAY2', '\\.\DISPLAY2', 2560, 1440, 120);

-- Sessions: 1-2 confirmed and older than 7 days, 7 is today.
WITH v(id, ago, minutes, keys, samples, clicks, travel, dwell, flight, confirmed) AS (VALUES
    (1, '-20 days', 180, 9120, 41200, 612, 1843200.0, 98.4, 162.0, 1),
    (2, '-15 days', 150, 7480, 35800, 540, 1602500.0, 101.2, 158.5, 1),
    (3, '-6 days', 200, 10310, 46900, 701, 2110300.0, 97.1, 165.2, 0),
    (4, '-4 days', 120, 5920, 27400, 415, 1236800.0, 99.8, 160.4, 0),
    (5, '-2 days', 170, 8650, 39100, 588, 1761900.0, 100.5, 163.1, 0),
    (6, '-1 days', 140, 7010, 32300, 476, 1455000.0, 98.9, 159.7, 0),
    (7, '-40 minutes', 35, 1730, 9800, 141, 610400.0, 99.6, 161.8, 0))
INSERT INTO sessions(id, started_utc, ended_utc, keyboard_id, os_locale, keystroke_count, mouse_samples,
    click_count, travel_px, dwell_mean_ms, dwell_std_ms, flight_mean_ms, flight_std_ms, device_id, confirmed)
SELECT id, strftime('%Y-%m-%dT%H:%M:%fZ', 'now', ago),
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now', ago, '+' || minutes || ' minutes'),
    'kbd-7f3a', 'en-US', keys, samples, clicks, travel, dwell, 21.5, flight, 64.0, 'mouse-2c91', confirmed
FROM v;

-- Apps: one without a process name, one already sharing titles, one with a user override.
INSERT INTO apps(app_key, process_name, category, category_override, share_name, share_title, last_seen_utc) VALUES
    ('cf0ee1fe487262be8a30d78ecb231bde', 'excel.exe', 'spreadsheet', NULL, 1, 0,
        strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-1 days', '+2 hours')),
    ('f8130c7aa6e824198c00e036314ba22d', 'chrome.exe', 'browser', NULL, 1, 1,
        strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-10 minutes')),
    ('c188815aeb13d07cd9d409c027563e3f', 'code.exe', 'ide', 'editor', 1, 0,
        strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-20 minutes')),
    ('7bb451006e81270667c34f8de6b5f44f', 'outlook.exe', 'mail', NULL, 0, 0,
        strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-2 days', '+1 hours')),
    ('154485a7566ec7a9d8bcc6a659aa3a4e', 'teams.exe', 'chat', NULL, 1, 0,
        strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-4 days', '+1 hours')),
    ('79e16d9dc9ab1f31a1e05a56e52f5e04', NULL, 'remote', NULL, 0, 0,
        strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-15 days', '+1 hours'));

-- One row per focus window: (session, app, minutes after the session start, keystrokes).
WITH w(sid, app, after, keys) AS (VALUES
    (1, 'cf0ee1fe487262be8a30d78ecb231bde', 5, 2310), (1, 'f8130c7aa6e824198c00e036314ba22d', 60, 840),
    (1, 'c188815aeb13d07cd9d409c027563e3f', 95, 4120), (2, '79e16d9dc9ab1f31a1e05a56e52f5e04', 10, 610),
    (2, '7bb451006e81270667c34f8de6b5f44f', 70, 1530), (2, 'c188815aeb13d07cd9d409c027563e3f', 100, 3900),
    (3, 'c188815aeb13d07cd9d409c027563e3f', 3, 5620), (3, 'f8130c7aa6e824198c00e036314ba22d', 120, 1210),
    (4, '154485a7566ec7a9d8bcc6a659aa3a4e', 2, 980), (4, 'cf0ee1fe487262be8a30d78ecb231bde', 40, 2730),
    (5, '7bb451006e81270667c34f8de6b5f44f', 4, 1940), (5, 'c188815aeb13d07cd9d409c027563e3f', 50, 4010),
    (6, 'cf0ee1fe487262be8a30d78ecb231bde', 15, 3250), (6, 'f8130c7aa6e824198c00e036314ba22d', 90, 1470),
    (7, 'c188815aeb13d07cd9d409c027563e3f', 1, 1180), (7, 'f8130c7aa6e824198c00e036314ba22d', 22, 550))
INSERT INTO app_windows(session_id, app_key, started_utc, keystrokes)
SELECT w.sid, w.app, strftime('%Y-%m-%dT%H:%M:%fZ', s.started_utc, '+' || w.after || ' minutes'), w.keys
FROM w JOIN sessions s ON s.id = w.sid;

-- Window titles: some waiting, some approved, three older than 30 days.
INSERT INTO title_queue(captured_utc, app_key, title, approved) VALUES
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-45 days'), 'c188815aeb13d07cd9d409c027563e3f', 'report.py - analysis - Visual Studio Code', 1),
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-38 days'), 'c188815aeb13d07cd9d409c027563e3f', 'README.md - notes - Visual Studio Code', 0),
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-33 days'), 'f8130c7aa6e824198c00e036314ba22d', 'Weather forecast - Google Chrome', 0),
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-6 days'), 'f8130c7aa6e824198c00e036314ba22d', 'Quarterly numbers - Google Sheets - Google Chrome', 1),
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-4 days'), 'f8130c7aa6e824198c00e036314ba22d', 'Inbox (12) - Mail - Google Chrome', 0),
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-1 days'), 'f8130c7aa6e824198c00e036314ba22d', 'Train timetable - Google Chrome', 1),
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-3 hours'), 'f8130c7aa6e824198c00e036314ba22d', 'Recipe: lemon cake - Google Chrome', 0),
    (strftime('%Y-%m-%dT%H:%M:%fZ', 'now', '-15 minutes'), 'f8130c7aa6e824198c00e036314ba22d', 'New Tab - Google Chrome', 0);

-- Motor features: per session n scaled by activity (k) and the mean nudged by v·2 %; session 7
-- moves far faster. Histograms (speed, accel) follow an Epanechnikov shape with the feature's sd.
WITH RECURSIVE
    base(feature, mean, sd, n, width) AS (VALUES
        ('speed', 2.4, 0.9, 1800, 0.25), ('accel', 310.0, 140.0, 1800, 25.0),
        ('jerk', 5200.0, 2600.0, 1700, NULL), ('angle', 0.62, 0.5, 1700, NULL),
        ('turn', 0.35, 0.3, 1700, NULL), ('curvature', 0.08, 0.05, 1600, NULL),
        ('stroke', 0.18, 0.08, 240, NULL), ('path_efficiency', 0.86, 0.05, 240, NULL),
        ('micro', 0.22, 0.12, 240, NULL), ('pause', 420.0, 260.0, 230, NULL),
        ('click_interval', 2100.0, 900.0, 150, NULL), ('click_velocity', 0.35, 0.2, 150, NULL),
        ('onset', 310.0, 140.0, 150, NULL)),
    sess(sid, k, v) AS (VALUES
        (1, 1.0, -1.5), (2, 0.85, 1.0), (3, 1.15, -0.5), (4, 0.65, 0.8), (5, 0.95, -1.0), (6, 0.8, 1.2),
        (7, 0.2, 0.3)),
    p(sid, feature, n, mean, sd, h, width) AS (
        SELECT sid, feature, CAST(n * k AS INTEGER),
            CASE WHEN sid = 7 AND feature = 'speed' THEN 4.6 ELSE mean * (1 + 0.02 * v) END,
            sd, sd * 2.2360679775, width
        FROM base CROSS JOIN sess),
    bins(sid, feature, i, hist) AS (
        SELECT sid, feature, 0, CAST(CAST(ROUND(n * max(0, 1 - ((0.5 * width - mean) / h) * ((0.5 * width - mean) / h))
            * 0.75 * width / h) AS INTEGER) AS TEXT)
        FROM p WHERE width IS NOT NULL
        UNION ALL
        SELECT b.sid, b.feature, b.i + 1, b.hist || ',' || CAST(ROUND(p.n * max(0, 1 - (((b.i + 1.5) * p.width - p.mean) / p.h)
            * (((b.i + 1.5) * p.width - p.mean) / p.h)) * 0.75 * p.width / p.h) AS INTEGER)
        FROM bins b JOIN p ON p.sid = b.sid AND p.feature = b.feature
        WHERE b.i < 39)
INSERT INTO motor_features(session_id, feature, n, sum_v, sumsq_v, min_v, max_v, hist)
SELECT p.sid, p.feature, p.n, p.n * p.mean, p.n * (p.mean * p.mean + p.sd * p.sd), max(0, p.mean - p.h), p.mean + p.h,
    COALESCE(b.hist, '')
FROM p LEFT JOIN bins b ON b.sid = p.sid AND b.feature = p.feature AND b.i = 39;

-- Cursor cells: a few soft blobs per monitor (dwell falls off with the squared distance, clicks
-- more steeply), drifting a cell or two between sessions.
WITH RECURSIVE
    off(d) AS (SELECT -16 UNION ALL SELECT d + 1 FROM off WHERE d < 16),
    blob(monitor, bx, by, r, dwell, click) AS (VALUES
        ('DISPLAY1', 96, 54, 16, 40.0, 6.0), ('DISPLAY1', 60, 5, 7, 18.0, 9.0),
        ('DISPLAY1', 186, 3, 4, 6.0, 8.0), ('DISPLAY1', 12, 103, 6, 10.0, 7.0),
        ('DISPLAY1', 150, 80, 10, 14.0, 2.0), ('DISPLAY2', 70, 40, 15, 30.0, 4.0),
        ('DISPLAY2', 150, 70, 12, 22.0, 5.0), ('DISPLAY2', 120, 100, 6, 8.0, 6.0)),
    sess(sid, k) AS (VALUES (1, 1.0), (2, 0.85), (3, 1.15), (4, 0.65), (5, 0.95), (6, 0.8), (7, 0.2)),
    cell(sid, monitor, cx, cy, q, dwell, click) AS (
        SELECT s.sid, b.monitor, b.bx + x.d + (s.sid % 3) - 1, b.by + y.d + (s.sid % 2),
            (x.d * x.d + y.d * y.d) * 1.0 / (b.r * b.r), s.k * b.dwell, s.k * b.click
        FROM sess s CROSS JOIN blob b CROSS JOIN off x CROSS JOIN off y
        WHERE x.d * x.d + y.d * y.d < b.r * b.r)
INSERT INTO cursor_cells(session_id, monitor, cx, cy, dwell, flow, click)
SELECT sid, monitor, cx, cy, ROUND(SUM(dwell * (1 - q)), 3), ROUND(SUM(dwell * (1 - q)) * 0.4, 3),
    ROUND(SUM(click * max(0, 1 - 2 * q)), 3)
FROM cell
WHERE cx BETWEEN 0 AND 191 AND cy BETWEEN 0 AND 107
GROUP BY sid, monitor, cx, cy;

-- Region transitions (8×5 regions, row-major) between the blobs above.
WITH
    edge(monitor, f, t, weight) AS (VALUES
        ('DISPLAY1', 20, 2, 12.0), ('DISPLAY1', 2, 20, 11.0), ('DISPLAY1', 20, 30, 8.0), ('DISPLAY1', 30, 20, 7.0),
        ('DISPLAY1', 20, 32, 4.0), ('DISPLAY1', 32, 20, 3.0), ('DISPLAY1', 20, 7, 3.0), ('DISPLAY1', 2, 7, 2.0),
        ('DISPLAY2', 10, 30, 9.0), ('DISPLAY2', 30, 10, 8.0), ('DISPLAY2', 30, 37, 3.0), ('DISPLAY2', 37, 10, 2.0)),
    sess(sid, k) AS (VALUES (1, 1.0), (2, 0.85), (3, 1.15), (4, 0.65), (5, 0.95), (6, 0.8), (7, 0.2))
INSERT INTO cursor_edges(session_id, monitor, from_region, to_region, weight)
SELECT s.sid, e.monitor, e.f, e.t, ROUND(e.weight * s.k, 2) FROM sess s CROSS JOIN edge e;

INSERT INTO monitor_usage(session_id, monitor, active_samples)
SELECT id, 'DISPLAY1', mouse_samples * 62 / 100 FROM sessions
UNION ALL
SELECT id, 'DISPLAY2', mouse_samples - mouse_samples * 62 / 100 FROM sessions;

-- A few keystroke aggregates (today's and yesterday's sessions).
INSERT INTO dwell(session_id, key, n, sum_ms, sumsq_ms, min_ms, max_ms, hist) VALUES
    (6, 'E', 410, 39360.0, 3947000.0, 52.0, 171.0, ''),
    (6, 'Space', 980, 89180.0, 8540000.0, 48.0, 190.0, ''),
    (6, 'Back', 260, 28080.0, 3180000.0, 61.0, 222.0, ''),
    (7, 'E', 95, 9215.0, 920000.0, 55.0, 160.0, ''),
    (7, 'Space', 240, 21840.0, 2089000.0, 50.0, 175.0, '');

INSERT INTO bigram_flights(session_id, k1, k2, n, sum_dd, sumsq_dd, hist_dd, sum_ud, sumsq_ud, hist_ud, n_ud) VALUES
    (6, 'T', 'H', 120, 16800.0, 2496000.0, '', 5400.0, 384000.0, '', 118),
    (6, 'H', 'E', 115, 15525.0, 2231000.0, '', 4600.0, 302000.0, '', 115),
    (6, 'E', 'Space', 140, 22400.0, 3780000.0, '', 8400.0, 672000.0, '', 137),
    (7, 'T', 'H', 28, 3920.0, 583000.0, '', 1260.0, 90000.0, '', 28);

INSERT INTO trigrams(session_id, k1, k2, k3, n, sum_f1, sumsq_f1, hist_f1, sum_f2, sumsq_f2, hist_f2,
    sum_span, sumsq_span, hist_span) VALUES
    (6, 'T', 'H', 'E', 96, 13440.0, 1997000.0, '', 12960.0, 1843000.0, '', 26400.0, 7610000.0, ''),
    (6, 'A', 'N', 'D', 54, 8100.0, 1296000.0, '', 7560.0, 1118000.0, '', 15660.0, 4790000.0, ''),
    (7, 'T', 'H', 'E', 22, 3080.0, 457000.0, '', 2970.0, 424000.0, '', 6050.0, 1760000.0, '');

COMMIT;
