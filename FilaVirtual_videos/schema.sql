-- The messages table that p_configurar3 lists and edits (MariaDB).
CREATE TABLE IF NOT EXISTS mensajes (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  orden INT NULL,
  nombre VARCHAR(100) NULL,
  texto VARCHAR(500) NULL,
  color VARCHAR(50) NULL,
  estado TINYINT(1) NULL
);
