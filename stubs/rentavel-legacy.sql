-- Stands in for the old RentaVel (ICB) site's database: the legacy tables with the columns the
-- importer reads, followed by a small sample site. Loaded by stubs/start-legacy-db.sh and by the tests.
SET NAMES utf8mb4;

DROP TABLE IF EXISTS views, fields, templates, blocks, contents, vars, files, images;

CREATE TABLE views (
  view_id INT NOT NULL PRIMARY KEY,
  view_name VARCHAR(100) NOT NULL,
  view_friendly_name VARCHAR(255) NOT NULL,
  view_path VARCHAR(255) NULL,
  view_order INT NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE fields (
  field_id INT NOT NULL PRIMARY KEY,
  field_name VARCHAR(100) NOT NULL,
  field_friendly_name VARCHAR(255) NOT NULL,
  field_type VARCHAR(50) NOT NULL,
  field_group VARCHAR(100) NULL,
  field_system TINYINT(1) NOT NULL DEFAULT 0,
  field_hidden TINYINT(1) NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE templates (
  template_id INT NOT NULL PRIMARY KEY,
  template_name VARCHAR(100) NOT NULL,
  template_friendly_name VARCHAR(255) NOT NULL,
  template_views VARCHAR(255) NULL,
  template_order INT NOT NULL DEFAULT 0,
  template_allow_subpartitions TINYINT(1) NOT NULL DEFAULT 0,
  template_fields TEXT NULL,
  template_templates VARCHAR(255) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE blocks (
  block_id INT NOT NULL PRIMARY KEY,
  block_name VARCHAR(100) NOT NULL,
  block_friendly_name VARCHAR(255) NOT NULL,
  block_order INT NOT NULL DEFAULT 0,
  block_templates VARCHAR(255) NULL,
  block_content_root INT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE contents (
  content_id INT NOT NULL PRIMARY KEY,
  content_block INT NOT NULL,
  content_template INT NOT NULL,
  content_root INT NULL,
  content_url VARCHAR(255) NULL,
  content_name VARCHAR(255) NULL,
  content_order INT NOT NULL DEFAULT 0,
  content_main TINYINT(1) NOT NULL DEFAULT 0,
  content_active TINYINT(1) NOT NULL DEFAULT 1,
  content_allow_deleted TINYINT(1) NOT NULL DEFAULT 1,
  content_in_sitemap TINYINT(1) NOT NULL DEFAULT 1,
  content_allow_redirect TINYINT(1) NOT NULL DEFAULT 0,
  content_redirect_permanent TINYINT(1) NOT NULL DEFAULT 0,
  content_redirect_url VARCHAR(255) NULL,
  content_title VARCHAR(255) NULL,
  content_description TEXT NULL,
  content_text MEDIUMTEXT NULL,
  content_subtitle VARCHAR(255) NULL,
  content_price DECIMAL(12,2) NULL,
  content_stock VARCHAR(32) NULL,
  content_available TINYINT(1) NULL,
  content_date DATE NULL,
  content_photo VARCHAR(255) NULL,
  content_files VARCHAR(255) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE vars (
  var_id INT NOT NULL PRIMARY KEY,
  var_name VARCHAR(100) NOT NULL,
  var_friendly_name VARCHAR(255) NOT NULL,
  var_value TEXT NULL,
  var_type VARCHAR(50) NOT NULL,
  var_group VARCHAR(100) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE files (
  file_id INT NOT NULL PRIMARY KEY,
  file_ref INT NULL,
  file_extension VARCHAR(16) NOT NULL,
  file_desc VARCHAR(255) NULL,
  file_order INT NOT NULL DEFAULT 0,
  file_field VARCHAR(100) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE images (
  image_id INT NOT NULL PRIMARY KEY,
  image_ref INT NULL,
  image_extension VARCHAR(16) NOT NULL,
  image_desc VARCHAR(255) NULL,
  image_order INT NOT NULL DEFAULT 0,
  image_field VARCHAR(100) NULL
) DEFAULT CHARSET=utf8mb4;

-- The sample site: a bicycle rental with pages and a catalog.
INSERT INTO views VALUES
  (1, 'page', 'Страница', '~/Views/Cms/Page.cshtml', 1),
  (2, 'catalog', 'Каталог', '', 2);

INSERT INTO fields VALUES
  (1, 'content_title', 'Заголовок (title)', 'input', 'SEO', 1, 0),
  (2, 'content_description', 'Описание (description)', 'textarea', 'SEO', 1, 0),
  (3, 'content_name', 'Название', 'input', '', 1, 0),
  (4, 'content_text', 'Текст', 'html', 'Основное', 0, 0),
  (5, 'content_subtitle', 'Подзаголовок', 'input', '', 0, 0),
  (6, 'content_price', 'Цена', 'decimal', 'Каталог', 0, 0),
  (7, 'content_stock', 'Остаток', 'integer', 'Каталог', 0, 0),
  (8, 'content_available', 'В наличии', 'boolean', 'Каталог', 0, 0),
  (9, 'content_date', 'Дата', 'date', 'Основное', 0, 0),
  (10, 'content_photo', 'Фото', 'image', 'Медиа', 0, 0),
  (11, 'content_files', 'Документы', 'file', 'Медиа', 0, 0);

INSERT INTO templates VALUES
  (1, 'page', 'Страница', '1', 1, 1, '1,2,3,4,5,9', '3'),
  (2, 'catalog', 'Каталог', '2', 2, 1, '1,2,3,4', '4'),
  (3, 'subpage', 'Подстраница', '1', 3, 0, '3,4,5', ''),
  (4, 'product', 'Товар', '2', 4, 0, '1,2,3,4,6,7,8,10,11', '');

INSERT INTO blocks VALUES
  (1, 'pages', 'Страницы', 1, '1', NULL),
  (2, 'catalog', 'Каталог', 2, '2', 10);

INSERT INTO contents (content_id, content_block, content_template, content_root, content_url, content_name,
  content_order, content_main, content_allow_redirect, content_redirect_permanent, content_redirect_url,
  content_title, content_description, content_text, content_subtitle, content_price, content_stock,
  content_available, content_date, content_photo, content_files) VALUES
  (1, 1, 1, NULL, '/', 'Главная', 1, 1, 0, 0, NULL, 'Прокат велосипедов', 'Велосипеды напрокат в центре города',
   '<p>Добро пожаловать! <a href="/content/cms/files/3.pdf">Прайс-лист</a></p><img src="/content/cms/files/4.png">',
   NULL, NULL, NULL, NULL, '2020-05-01', NULL, NULL),
  (2, 1, 1, NULL, '/about', 'О компании', 2, 0, 0, 0, NULL, NULL, NULL, '<p>Мы работаем с 2010 года.</p>',
   'Кто мы', NULL, NULL, NULL, NULL, NULL, NULL),
  (3, 1, 3, 2, '/about/team', 'Команда', 1, 0, 0, 0, NULL, NULL, NULL, '<p>Наша команда.</p>',
   'Люди', NULL, NULL, NULL, NULL, NULL, NULL),
  (4, 1, 1, NULL, '/contacts-old', 'Старые контакты', 3, 0, 1, 1, '/about', NULL, NULL, NULL,
   NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (10, 2, 2, NULL, '/catalog', 'Каталог', 4, 0, 0, 0, NULL, 'Каталог велосипедов', NULL, '<p>Выберите велосипед.</p>',
   NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (11, 2, 4, 10, '/catalog/city-bike', 'Городской велосипед', 1, 0, 0, 0, NULL, NULL, NULL,
   '<p>Лёгкий городской велосипед. <a href="https://old.rentavel.example/content/cms/files/6.pdf">Инструкция</a></p>',
   NULL, 990.50, '3', 1, NULL, NULL, NULL),
  (12, 2, 4, 10, '/catalog/helmet', 'Шлем', 2, 0, 0, 0, NULL, NULL, NULL, '<p>Защитный шлем.</p>',
   NULL, 150.00, '12', 0, NULL, NULL, NULL);

INSERT INTO vars VALUES
  (1, 'site_name', 'Название сайта', 'ВелоПрокат', 'input', 'Основные'),
  (2, 'phone', 'Телефон', '+7 900 000-00-00', 'input', 'Основные'),
  (3, 'show_banner', 'Показывать баннер', '1', 'да/нет', 'Основные'),
  (4, 'logo', 'Логотип', '/content/cms/files/5.png', 'файл', 'Оформление'),
  (5, 'footer', 'Подвал', '<p>ВелоПрокат, <a href="/content/cms/files/3.pdf">прайс</a></p>', 'html', 'Оформление');

INSERT INTO files VALUES
  (3, 1, 'pdf', 'Прайс-лист', 1, NULL),
  (6, 11, 'pdf', 'Инструкция', 2, 'content_files');

INSERT INTO images VALUES
  (4, 1, 'png', 'Баннер', 1, NULL),
  (5, NULL, 'png', 'Логотип', 2, NULL),
  (7, 11, 'jpg', 'Городской велосипед', 1, 'content_photo'),
  (8, 11, 'jpg', NULL, 2, 'content_photo');
