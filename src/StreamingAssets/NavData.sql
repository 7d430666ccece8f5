-- Nav database for EGHH Bournemouth, EGHI Southampton, KCRQ Palomar (KSAN San Diego for its arrivals) and YSCN Camden; the host builds
-- StreamingAssets/NavData.sqlite from this script when the database is missing or older.
--
-- airport      ident, name, laty, lonx, altitude (ft), mag_var (deg, east +), transition_level (ft)
-- runway       one row per runway end: airport_ident, name, reverse_name, heading (magnetic),
--              length (ft), width (ft), surface, laty/lonx (threshold), center_laty/center_lonx, altitude (ft)
-- parking      airport_ident, name, number, suffix, type (GATE, RAMP, CARGO), radius (m), heading (true),
--              laty, lonx, airline_codes (comma separated)
-- taxi_point   airport_ident, id, laty, lonx, type (0 taxi/runway, 2 runway hold short, 4 ILS hold short),
--              orientation (0 normal, 1 reversed hold short)
-- taxi_path    airport_ident, start_id, end_id, name (taxiway or runway), type (1 taxi, 2 runway, 3 parking),
--              width (ft); every path runs both ways
-- com          airport_ident, type (ATIS, Clearance, Ground, Tower, Departure, Approach, ApproachDeparture, UNICOM),
--              frequency (MHz text, '0.000'), name
-- waypoint     ident, laty, lonx
-- vor          ident, name, frequency (MHz), laty, lonx
-- center       ident, callsign, frequency (MHz), cpdlc_logon, min_laty, max_laty, min_lonx, max_lonx
-- procedure_leg airport_ident, type (SID, STAR, APPROACH), name, runway ('' = any), transition ('' = common part),
--              approach_type (ILS, RNAV... for approaches), seq (order within name/runway/transition),
--              fix_ident, laty, lonx, fix_role (IAF, IF, FAF, MAP or ''),
--              alt_restriction (AT, ABOVE, BELOW, BETWEEN or ''), alt1 (ft), alt2 (ft, upper of BETWEEN), speed (kt, 0 none)

CREATE TABLE airport (ident TEXT PRIMARY KEY, name TEXT, laty REAL, lonx REAL, altitude INTEGER, mag_var REAL, transition_level INTEGER);
CREATE TABLE runway (airport_ident TEXT, name TEXT, reverse_name TEXT, heading REAL, length INTEGER, width INTEGER, surface TEXT,
    laty REAL, lonx REAL, center_laty REAL, center_lonx REAL, altitude INTEGER);
CREATE TABLE taxi_point (airport_ident TEXT, id TEXT, laty REAL, lonx REAL, type INTEGER, orientation INTEGER);
CREATE TABLE taxi_path (airport_ident TEXT, start_id TEXT, end_id TEXT, name TEXT, type INTEGER, width INTEGER);
CREATE TABLE parking (airport_ident TEXT, name TEXT, number INTEGER, suffix TEXT, type TEXT, radius REAL, heading REAL,
    laty REAL, lonx REAL, airline_codes TEXT);
CREATE TABLE com (airport_ident TEXT, type TEXT, frequency TEXT, name TEXT);
CREATE TABLE waypoint (ident TEXT, laty REAL, lonx REAL);
CREATE TABLE vor (ident TEXT, name TEXT, frequency REAL, laty REAL, lonx REAL);
CREATE TABLE center (ident TEXT, callsign TEXT, frequency REAL, cpdlc_logon TEXT, min_laty REAL, max_laty REAL, min_lonx REAL, max_lonx REAL);
CREATE TABLE procedure_leg (airport_ident TEXT, type TEXT, name TEXT, runway TEXT, transition TEXT, approach_type TEXT, seq INTEGER,
    fix_ident TEXT, laty REAL, lonx REAL, fix_role TEXT, alt_restriction TEXT, alt1 INTEGER, alt2 INTEGER, speed INTEGER);

INSERT INTO airport VALUES ('EGHH', 'Bournemouth', 50.780000, -1.842500, 38, -0.5, 7000);
INSERT INTO runway VALUES ('EGHH', '08', '26', 80, 7451, 151, 'ASPHALT', 50.777839, -1.858380, 50.779700, -1.842500, 38);
INSERT INTO runway VALUES ('EGHH', '26', '08', 260, 7451, 151, 'ASPHALT', 50.781561, -1.826622, 50.779700, -1.842500, 38);
INSERT INTO taxi_point VALUES ('EGHH', 'R0', 50.777839, -1.858380, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'R1', 50.778822, -1.849989, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'R2', 50.779699, -1.842508, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'R3', 50.780625, -1.834607, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'R4', 50.781561, -1.826622, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'H0', 50.778502, -1.858574, 2, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'H2', 50.780362, -1.842702, 2, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'H4', 50.782224, -1.826816, 2, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'A0', 50.779165, -1.858768, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'A1', 50.779657, -1.854573, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'A2', 50.781026, -1.842896, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'A3', 50.781952, -1.834995, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'A4', 50.782887, -1.827010, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'P0', 50.783278, -1.835384, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'S1', 50.783903, -1.836291, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'S2', 50.783985, -1.835591, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'S3', 50.784084, -1.834752, 0, 0);
INSERT INTO taxi_point VALUES ('EGHH', 'S4', 50.780365, -1.854781, 0, 0);
INSERT INTO taxi_path VALUES ('EGHH', 'R0', 'R1', '08/26', 2, 75);
INSERT INTO taxi_path VALUES ('EGHH', 'R1', 'R2', '08/26', 2, 75);
INSERT INTO taxi_path VALUES ('EGHH', 'R2', 'R3', '08/26', 2, 75);
INSERT INTO taxi_path VALUES ('EGHH', 'R3', 'R4', '08/26', 2, 75);
INSERT INTO taxi_path VALUES ('EGHH', 'R0', 'H0', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'H0', 'A0', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'R2', 'H2', 'B', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'H2', 'A2', 'B', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'R4', 'H4', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'H4', 'A4', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'A0', 'A1', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'A1', 'A2', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'A2', 'A3', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'A3', 'A4', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'A3', 'P0', 'C', 1, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'P0', 'S1', '', 3, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'P0', 'S2', '', 3, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'P0', 'S3', '', 3, 60);
INSERT INTO taxi_path VALUES ('EGHH', 'A1', 'S4', '', 3, 60);
INSERT INTO parking VALUES ('EGHH', 'Stand', 1, '', 'GATE', 24, 350, 50.783903, -1.836291, '');
INSERT INTO parking VALUES ('EGHH', 'Stand', 2, '', 'GATE', 24, 350, 50.783985, -1.835591, '');
INSERT INTO parking VALUES ('EGHH', 'Stand', 3, '', 'GATE', 36, 350, 50.784084, -1.834752, '');
INSERT INTO parking VALUES ('EGHH', 'GA', 1, '', 'RAMP', 10, 350, 50.780365, -1.854781, '');
INSERT INTO airport VALUES ('EGHI', 'Southampton', 50.950300, -1.356800, 44, -0.5, 7000);
INSERT INTO runway VALUES ('EGHI', '02', '20', 20, 5653, 121, 'ASPHALT', 50.942997, -1.360905, 50.950300, -1.356800, 44);
INSERT INTO runway VALUES ('EGHI', '20', '02', 200, 5653, 121, 'ASPHALT', 50.957603, -1.352696, 50.950300, -1.356800, 44);
INSERT INTO taxi_point VALUES ('EGHI', 'R0', 50.942997, -1.360905, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'R2', 50.950287, -1.356808, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'R4', 50.957603, -1.352696, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'H0', 50.942772, -1.359896, 2, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'H2', 50.950062, -1.355799, 2, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'H4', 50.957378, -1.351687, 2, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'W2', 50.950512, -1.357817, 2, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'A0', 50.942546, -1.358887, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'A2', 50.949837, -1.354790, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'A3', 50.952719, -1.353170, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'A4', 50.957153, -1.350678, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'P0', 50.952329, -1.351421, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'S1', 50.951780, -1.350670, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'S2', 50.952458, -1.350288, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'W0', 50.950738, -1.358826, 0, 0);
INSERT INTO taxi_point VALUES ('EGHI', 'S3', 50.950609, -1.359958, 0, 0);
INSERT INTO taxi_path VALUES ('EGHI', 'R0', 'R2', '02/20', 2, 75);
INSERT INTO taxi_path VALUES ('EGHI', 'R2', 'R4', '02/20', 2, 75);
INSERT INTO taxi_path VALUES ('EGHI', 'R0', 'H0', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'H0', 'A0', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'R2', 'H2', 'C', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'H2', 'A2', 'C', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'R4', 'H4', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'H4', 'A4', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'R2', 'W2', 'C', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'W2', 'W0', 'C', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'A0', 'A2', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'A2', 'A3', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'A3', 'A4', 'A', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'A3', 'P0', 'B', 1, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'P0', 'S1', '', 3, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'P0', 'S2', '', 3, 60);
INSERT INTO taxi_path VALUES ('EGHI', 'W0', 'S3', '', 3, 60);
INSERT INTO parking VALUES ('EGHI', 'Stand', 1, '', 'GATE', 24, 110, 50.951780, -1.350670, '');
INSERT INTO parking VALUES ('EGHI', 'Stand', 2, '', 'GATE', 30, 110, 50.952458, -1.350288, '');
INSERT INTO parking VALUES ('EGHI', 'GA', 1, '', 'RAMP', 10, 290, 50.950609, -1.359958, '');

INSERT INTO com VALUES ('EGHH', 'ATIS', '133.355', 'Bournemouth Information');
INSERT INTO com VALUES ('EGHH', 'Ground', '121.960', 'Bournemouth Ground');
INSERT INTO com VALUES ('EGHH', 'Tower', '125.605', 'Bournemouth Tower');
INSERT INTO com VALUES ('EGHH', 'Approach', '119.480', 'Bournemouth Radar');
INSERT INTO com VALUES ('EGHI', 'ATIS', '136.105', 'Southampton Information');
INSERT INTO com VALUES ('EGHI', 'Ground', '121.780', 'Southampton Ground');
INSERT INTO com VALUES ('EGHI', 'Tower', '118.205', 'Southampton Tower');
INSERT INTO com VALUES ('EGHI', 'Approach', '120.230', 'Solent Radar');

INSERT INTO airport VALUES ('KCRQ', 'Palomar', 33.128300, -117.280300, 331, 12.0, 18000);
INSERT INTO runway VALUES ('KCRQ', '06', '24', 60, 4897, 150, 'ASPHALT', 33.126228, -117.287914, 33.128300, -117.280300, 331);
INSERT INTO runway VALUES ('KCRQ', '24', '06', 240, 4897, 150, 'ASPHALT', 33.130372, -117.272686, 33.128300, -117.280300, 331);
INSERT INTO taxi_point VALUES ('KCRQ', 'R0', 33.126228, -117.287914, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'R2', 33.128300, -117.280300, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'R4', 33.130372, -117.272686, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'H0', 33.126741, -117.288112, 2, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'H2', 33.128813, -117.280499, 2, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'H4', 33.130884, -117.272885, 2, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'A0', 33.127254, -117.288311, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'A2', 33.129325, -117.280698, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'A3', 33.130361, -117.276891, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'A4', 33.131397, -117.273084, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'P0', 33.130874, -117.277090, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'S1', 33.131146, -117.277478, 0, 0);
INSERT INTO taxi_point VALUES ('KCRQ', 'S2', 33.131285, -117.276967, 0, 0);
INSERT INTO taxi_path VALUES ('KCRQ', 'R0', 'R2', '06/24', 2, 75);
INSERT INTO taxi_path VALUES ('KCRQ', 'R2', 'R4', '06/24', 2, 75);
INSERT INTO taxi_path VALUES ('KCRQ', 'R0', 'H0', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'H0', 'A0', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'R2', 'H2', 'B', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'H2', 'A2', 'B', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'R4', 'H4', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'H4', 'A4', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'A0', 'A2', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'A2', 'A3', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'A3', 'A4', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'A3', 'P0', 'C', 1, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'P0', 'S1', '', 3, 50);
INSERT INTO taxi_path VALUES ('KCRQ', 'P0', 'S2', '', 3, 50);
INSERT INTO parking VALUES ('KCRQ', 'GA', 1, '', 'RAMP', 10, 162, 33.131146, -117.277478, '');
INSERT INTO parking VALUES ('KCRQ', 'GA', 2, '', 'RAMP', 10, 162, 33.131285, -117.276967, '');
INSERT INTO com VALUES ('KCRQ', 'ATIS', '120.950', 'Palomar Information');
INSERT INTO com VALUES ('KCRQ', 'Ground', '121.800', 'Palomar Ground');
INSERT INTO com VALUES ('KCRQ', 'Tower', '118.600', 'Palomar Tower');
INSERT INTO com VALUES ('KCRQ', 'Approach', '127.300', 'SoCal Approach');

INSERT INTO airport VALUES ('KSAN', 'San Diego', 32.733600, -117.189700, 17, 11.0, 18000);
INSERT INTO runway VALUES ('KSAN', '09', '27', 95, 9401, 200, 'ASPHALT', 32.737150, -117.204422, 32.733600, -117.189700, 17);
INSERT INTO runway VALUES ('KSAN', '27', '09', 275, 9401, 200, 'ASPHALT', 32.730048, -117.174979, 32.733600, -117.189700, 17);

INSERT INTO airport VALUES ('YSCN', 'Camden', -34.040300, 150.687200, 230, 12.5, 11000);
INSERT INTO runway VALUES ('YSCN', '06', '24', 60, 4593, 98, 'ASPHALT', -34.042191, 150.679963, -34.040300, 150.687200, 230);
INSERT INTO runway VALUES ('YSCN', '24', '06', 240, 4593, 98, 'ASPHALT', -34.038409, 150.694437, -34.040300, 150.687200, 230);
INSERT INTO taxi_point VALUES ('YSCN', 'R0', -34.042191, 150.679963, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'R2', -34.040300, 150.687200, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'R4', -34.038409, 150.694437, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'H0', -34.041677, 150.679767, 2, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'H2', -34.039786, 150.687004, 2, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'H4', -34.037895, 150.694241, 2, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'A0', -34.041163, 150.679572, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'A2', -34.039272, 150.686809, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'A3', -34.038327, 150.690427, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'A4', -34.037381, 150.694046, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'P0', -34.037812, 150.690232, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'S1', -34.037537, 150.689843, 0, 0);
INSERT INTO taxi_point VALUES ('YSCN', 'S2', -34.037402, 150.690360, 0, 0);
INSERT INTO taxi_path VALUES ('YSCN', 'R0', 'R2', '06/24', 2, 75);
INSERT INTO taxi_path VALUES ('YSCN', 'R2', 'R4', '06/24', 2, 75);
INSERT INTO taxi_path VALUES ('YSCN', 'R0', 'H0', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'H0', 'A0', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'R2', 'H2', 'B', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'H2', 'A2', 'B', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'R4', 'H4', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'H4', 'A4', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'A0', 'A2', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'A2', 'A3', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'A3', 'A4', 'A', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'A3', 'P0', 'C', 1, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'P0', 'S1', '', 3, 50);
INSERT INTO taxi_path VALUES ('YSCN', 'P0', 'S2', '', 3, 50);
INSERT INTO parking VALUES ('YSCN', 'GA', 1, '', 'RAMP', 10, 162, -34.037537, 150.689843, '');
INSERT INTO parking VALUES ('YSCN', 'GA', 2, '', 'RAMP', 10, 162, -34.037402, 150.690360, '');
INSERT INTO com VALUES ('YSCN', 'ATIS', '125.100', 'Camden Information');
INSERT INTO com VALUES ('YSCN', 'Ground', '121.900', 'Camden Ground');
INSERT INTO com VALUES ('YSCN', 'Tower', '120.100', 'Camden Tower');
INSERT INTO com VALUES ('YSCN', 'Approach', '124.400', 'Sydney Approach');

INSERT INTO waypoint VALUES ('HHD26', 50.768733, -1.936076);
INSERT INTO waypoint VALUES ('HHD08', 50.790667, -1.748925);
INSERT INTO waypoint VALUES ('NORLA', 50.865000, -1.600000);
INSERT INTO waypoint VALUES ('SOLNT', 50.817396, -1.431494);
INSERT INTO waypoint VALUES ('FI02', 50.864496, -1.405023);
INSERT INTO waypoint VALUES ('CRQIA', 33.207252, -116.988707);
INSERT INTO waypoint VALUES ('CRQFF', 33.156070, -117.178082);
INSERT INTO vor VALUES ('SAM', 'Southampton', 113.350, 50.955200, -1.344700);
INSERT INTO vor VALUES ('GWC', 'Goodwood', 114.750, 50.855300, -0.756700);
INSERT INTO center VALUES ('EGTT', 'London Control', 132.605, 'EGTT', 49.5, 52.5, -4.0, 1.5);

INSERT INTO procedure_leg VALUES ('EGHH', 'SID', 'NORLA1H', '26', '', '', 1, 'HHD26', 50.768733, -1.936076, '', 'ABOVE', 2000, 0, 0);
INSERT INTO procedure_leg VALUES ('EGHH', 'SID', 'NORLA1H', '26', '', '', 2, 'NORLA', 50.865000, -1.600000, '', 'ABOVE', 4000, 0, 0);
INSERT INTO procedure_leg VALUES ('EGHH', 'SID', 'NORLA1H', '08', '', '', 1, 'HHD08', 50.790667, -1.748925, '', 'ABOVE', 2000, 0, 0);
INSERT INTO procedure_leg VALUES ('EGHH', 'SID', 'NORLA1H', '08', '', '', 2, 'NORLA', 50.865000, -1.600000, '', 'ABOVE', 4000, 0, 0);
INSERT INTO procedure_leg VALUES ('EGHI', 'STAR', 'NORLA1S', '', '', '', 1, 'NORLA', 50.865000, -1.600000, '', 'AT', 4000, 0, 0);
INSERT INTO procedure_leg VALUES ('EGHI', 'STAR', 'NORLA1S', '', '', '', 2, 'SOLNT', 50.817396, -1.431494, 'IAF', 'AT', 3000, 0, 220);
INSERT INTO procedure_leg VALUES ('EGHI', 'APPROACH', 'I02', '02', 'SOLNT', 'ILS', 1, 'SOLNT', 50.817396, -1.431494, 'IAF', 'AT', 3000, 0, 0);
INSERT INTO procedure_leg VALUES ('EGHI', 'APPROACH', 'I02', '02', '', 'ILS', 1, 'FI02', 50.864496, -1.405023, 'FAF', 'AT', 1700, 0, 0);
INSERT INTO procedure_leg VALUES ('EGHI', 'APPROACH', 'I02', '02', '', 'ILS', 2, 'RW02', 50.942997, -1.360905, 'MAP', 'AT', 94, 0, 0);
INSERT INTO procedure_leg VALUES ('KCRQ', 'APPROACH', 'R24', '24', 'CRQIA', 'RNAV', 1, 'CRQIA', 33.207252, -116.988707, 'IAF', 'AT', 4000, 0, 0);
INSERT INTO procedure_leg VALUES ('KCRQ', 'APPROACH', 'R24', '24', '', 'RNAV', 1, 'CRQFF', 33.156070, -117.178082, 'FAF', 'AT', 1900, 0, 0);
INSERT INTO procedure_leg VALUES ('KCRQ', 'APPROACH', 'R24', '24', '', 'RNAV', 2, 'RW24', 33.130372, -117.272686, 'MAP', 'AT', 381, 0, 0);
