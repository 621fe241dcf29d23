-- The schedule that stubs/query serves: its stamp, and the shows around 4/7/2025 (the test mode's day).
create table prstamp (value integer);
insert into prstamp values (1);

create table prshows (id integer primary key, name text, room integer, firstdateandhour text, repeatnumber integer,
  excludedates text, ltext text, stext text, resa text, beforeshowstartopened integer, aftershowstartopened integer,
  picture1 blob);
insert into prshows values
  (1, 'Le grand concert', 1, '2025-07-02 20:30:00', 5, '2025-07-03', 'Orchestre et choeur, deux heures avec entracte.',
   'Orchestre et choeur', '01 23 45 67 89', 60, 2,
   X'89504E470D0A1A0A0000000D4948445200000004000000020802000000F0CAEA34000000124944415478DA63F8CF0004FF21240332070067B207F9F360D04E0000000049454E44AE426082'),
  (2, 'Matinée jeunesse', 0, '2025-07-04 15:00:00', 1, '', 'Contes et chansons pour les enfants.', 'Pour les enfants',
   '01 23 45 67 80', null, null, X'4E4F5045'),
  (3, 'Jazz au studio', 2, '2025-07-03 18:00:00', 3, '', 'Un trio de jazz, trois soirs.', 'Trio de jazz',
   '01 23 45 67 81', 45, 10, null),
  (4, 'Visite des studios', 1, '2025-01-01 23:59:00', 7300, '', 'La visite de nuit des trois studios.', 'Visite de nuit',
   '01 23 45 67 82', 30, 2, null);
